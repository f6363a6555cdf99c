using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using FensaFen.UI;
using FensaFen.Util;
using ReflectionFns = FensaFen.Util.ReflectionFns;

namespace FensaFen.UI.WinForms.Design
{
  /// <summary>
  /// One property-to-control binding. The setters cascade: DeclaringType clears PropertyPath,
  /// PropertyPath recomputes PropertyType, and a new control or control type resets the converter
  /// and the control name.
  /// </summary>
  [TypeConverter(typeof(BindingDeclarationTypeConverter))]
  public class BindingDeclaration 
  {
    public const string NullControlName = @"[None]";

    private Type                  mDeclaringType;
    private String                mPropertyPath;
    private Type                  mPropertyType;
    private Object                mUIControl;
    private Type                  mUIControlType;
    private String                mUIControlName;
    private String                mUIControlTitle;
    private Control               mControlTarget;
    private IDataConverter        mConverter;
    private Type                  mConverterType;
    private Boolean               mIsAutopop;
    private UIBinderMap           mDataBinderMap;

    public BindingDeclaration()
    {
    }

    public BindingDeclaration(Type pDeclaringType, String pPropertyPath) : this(pDeclaringType, pPropertyPath, null)
    {
    }

    public BindingDeclaration(Type pDeclaringType, String pPropertyPath, Object pUIControl) : this()
    {
      DeclaringType = pDeclaringType;
      PropertyPath  = pPropertyPath;
      UIControl     = pUIControl;
    }

    // The least derived description of data binders that can contain this declaration
    public UIBinderMap DataBinderMap
    {
      get { return mDataBinderMap; }
      set { mDataBinderMap = value; }
    }

    // The entity type being declared
    public Type DeclaringType
    {
      set
      {
        if (mDeclaringType == value) return;
        mDeclaringType = value;
        // The path is relative to the declaring type, so a new type invalidates it.
        PropertyPath   = null;
      }

      get { return mDeclaringType; }
    }

    // Binding property path, which must be relative to DeclaringType
    public String PropertyPath
    {
      set
      {
        if (mPropertyPath == value) return;
        mPropertyPath = value;
        InitPropertyType();
      }

      get { return mPropertyPath; }
    }

    // The type of the value that the PropertyPath references
    public Type PropertyType
    {
      get { return mPropertyType; }
    }

    // The type name of the value that the PropertyPath references. (Primarily useful for serialization)
    public String PropertyTypeName
    {
      get
      {
        // Nullable types are shown with a trailing "?", e.g. Nullable<Int32> gives "Int32?". This
        // requires PropertyType to be resolved.
        if (mPropertyType == null)
          return null;
        Type lType = Nullable.GetUnderlyingType(mPropertyType);
        if (lType != null)
          return lType.Name + @"?";
        return mPropertyType.Name;
      }
    }

    // The letter code representing which type of binding this declaration is.  Auto-pop bindings 
    // are labeled "A", edit-pop bindings are labeled as "E".  Used for serialization only.
    public String BindingCode
    {
      get 
      {
        return IsAutopop ? "A" : "E";
      }
    }

    // Set to true when this is intended to be an autopop declaration.  No UI controls are bound to anyway.
    public Boolean IsAutopop
    {
      set
      {
        if (value)
        {
          // The field is written directly, so the control name and converter type survive the
          // switch to autopop.
          mUIControl = null;
        }
        mIsAutopop = value;
      }
      
      get { return mIsAutopop; }
    }

    // The actual UI control being bound.
    public Object UIControl
    {
      set
      {
        if (mUIControl == value) return;
        mUIControl = value;
        mControlTarget = null;

        if (mUIControl != null)
        {
          // Binding a control to an autopop declaration turns it into an edit-pop one and keeps
          // its converter. Otherwise the converter type is reset to the default for the control.
          if (mIsAutopop)
          {
            mIsAutopop = false;
          }
          else
          {
            ConverterType = GetDefaultConverterType();
          }
        }
        else
        {
          // Clearing the control stores [None] as the name and drops the converter.
          UIControlName        = null;
          ConverterType        = null;
        }
      }

      get { return mUIControl; }
    }

    // Type of the control being bound to. Similar to UIControl, except that this
    // value does not need to point to an actual instance.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Type UIControlType
    {
      set
      {
        if (mUIControlType == value) return;
        mUIControlType = value;

        if (mUIControlType != null) 
        {
          ConverterType = BindingDesignFns.IsListControlType(DataBinderMap, mUIControlType) ? typeof(ListConverter) : typeof(DefaultConverter);
          // The name is derived from PropertyPath and the control type using the configured naming
          // convention.
          UIControlName = BindingDesignFns.FormatDesignName(PropertyPath, mUIControlType, BindingDesignFns.NamingConventionFormatString, BindingDesignFns.UseLowerCamelCase);
        }
        else 
        {
          UIControlName = null;
        }
      }

      get 
      {
        // A real control's type takes precedence over the stored type.
        if (UIControl != null)
          return UIControl.GetType();
        return mUIControlType;
      }
    }

    // The name used to reference the control being bound.  This value is the same as the name of the
    // actual control when it exists, there is simply a name reference without an actual control.
    // Autopop=false always has a name that refers to something, whereas Autopop=true has a definite name
    // only when a control is provided.
    public String UIControlName
    {
      set
      {
        // The comparison uses the getter, so a bound control's Name counts as the current value.
        // Any real change detaches the control instance.
        if (UIControlName == value) return;
        if (value == null) 
        {
          mUIControlName = NullControlName;
        } 
        else 
        {
          mUIControlName = value;
        }
        mUIControl = null;
      }

      get 
      {
        // A real control's Name always overrides the stored name.
        if (mUIControl is Control)
          return ((Control) mUIControl).Name;

        if (mUIControlName == null)
          mUIControlName = NullControlName;
        return mUIControlName;
      }
    }

    // The user friendly name of the control as displayed in the UI.  Does not apply to autopop bindings.
    public String UIControlTitle 
    { 
      set
      {
        if (mUIControlTitle == value) return;
        mUIControlTitle = value;
      }
      get { return mUIControlTitle; }
    }

    // A property hint (for lack of a better description) indicating which container and fellow siblings the
    // control is aligned with.  Used for serialization only.
    public Control UIControlTarget
    {
      set
      {
        if (mControlTarget == value) return;
        mControlTarget = value;
      }
      
      get
      {
        if (mControlTarget == null && UIControl != null) 
        {
          // Falls back to the control's parent, which requires UIControl to be a Control. The
          // result is cached until UIControl changes.
          mControlTarget = ((Control) UIControl).Parent;
        }
        return mControlTarget;
      }
    }

    // The converter passed to DataBinder.  If no converter was explicitly specified, one will be provided
    // if sufficient information has been specified (PropertyPath and UIControl/UIControlType).  
    // Once a converter has been initialized, it can no longer be null.
    [DefaultValue(null)]
    public IDataConverter Converter
    {
      set
      {
        if (mConverter == value) return;
        mConverter = value;
        if (mConverter != null)
        {
          // Assigning an instance keeps ConverterType in step. Assigning null keeps ConverterType,
          // so the getter creates a new converter of that type.
          mConverterType = mConverter.GetType();
        }
      } 
      
      get 
      {
        // The converter is created lazily, and it stays null while PropertyPath is null.
        if (mConverter == null && mConverterType != null)
        {
          mConverter = CreateConverter();
        }
        return mConverter; 
      }
    }

    // Designates the type of converter to be used when populating the Converter property.
    // Never changes if Converter is assigned an instance.  Essentially this remains independent
    // of Converter in the event that Converter=null but PropertyPath=non-null and UIControl=non-null.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Type ConverterType
    {
      set
      {
        if (mConverterType == value) return;
        mConverterType = value;
        // Every type change replaces the converter instance and discards its settings.
        mConverter = CreateConverter();
      } 
      
      get { return mConverterType; }
    }

    // A useful runtime-informational hint as to whether this declaration has successfully bound anything yet.
    // Does not apply to autopop declarations.
    public Boolean Bound
    {
      get { return UIControlType != null; }
    }

    // Finds the index of the declaration that matches the given binding name.
    public static int GetIndexOfBindingName(IList<BindingDeclaration> pDeclarations, String pBindingName)
    {
      for (int i = 0; i < pDeclarations.Count; i++)
      {
        String lName = FensaFen.Util.PropertyDescriptorFns.GetBindingName(pDeclarations[i].PropertyPath);
        // pBindingName must not be null. The first match wins, and -1 is returned when none
        // matches.
        if (pBindingName.Equals(lName))
          return i;
      }
      return -1;
    }

    private void InitPropertyType()
    {
      mPropertyType = null;
      if (DeclaringType == null || PropertyPath == null)
      {
        return;
      }
      PropertyDescriptor lDesc = PropertyDescriptorFns.GetPropertyDescriptor(DeclaringType, PropertyPath);
      // An unresolvable path leaves PropertyType null.
      if (lDesc == null) return;
      mPropertyType = DBDataTypeAttribute.GetPropertyType(lDesc);
    }

    private Type GetDefaultConverterType()
    {
      if (BindingDesignFns.IsListControlType(DataBinderMap, UIControlType))
        return typeof(ListConverter);
      return typeof(DefaultConverter);
    }

    private IDataConverter CreateConverter()
    {
      if (ConverterType == null) return null;
      if (PropertyPath == null) return null;
      IDataConverter lReturn;
      // The converter is created by trying a parameterless constructor, then one taking
      // PropertyType, then falling back to DefaultConverter. The result is always initialized from
      // DeclaringType and PropertyPath.
      try
      {
        lReturn = (IDataConverter) Activator.CreateInstance(ConverterType);
      }
      catch (Exception)
      {
        try
        {
          lReturn = (IDataConverter) Activator.CreateInstance(ConverterType, PropertyType);
        }
        catch (Exception)
        {
          lReturn = new DefaultConverter();
        }
      }
      lReturn.InitializeFrom(DeclaringType, PropertyPath);
      return lReturn;
    }
  }
}
