using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace FensaFen.VisualStudio.OM.Designer {
  /// <summary>
  /// Class defines the DevForce Flag Type Converter.
  /// </summary>
  /// 
  public class FlagsEnumConverter : EnumConverter
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="type">Type parameter.</param>
    public FlagsEnumConverter(Type type) : base(type) { }

    /// <summary>
    /// Returns the set of properties that are associated with the enumeration.
    /// </summary>
    /// <param name="context">Editing context.</param>
    /// <param name="value">Value to get the properties for.</param>
    /// <param name="attributes">Attributes to retrieve.</param>
    /// <returns>The set of properties that are associated with the enumeration.</returns>
    public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
    {
      // With a context, each named flag becomes its own bool sub-property in the grid; without
      // one, the base enum behavior is used.
      if (context != null)
      {
        Type type = value.GetType();
        string[] names = Enum.GetNames(type);
        Array values = Enum.GetValues(type);

        if (names != null)
        {
          PropertyDescriptorCollection props = new PropertyDescriptorCollection(null);

          for (int i = 0; i < names.Length; i++)
          {
            // Zero values and the combined "All" are skipped, leaving one checkbox per single
            // flag. The int casts require an int-based enum.
            if ((int)values.GetValue(i) != 0 && names[i] != "All")
              props.Add(new EnumFieldDescriptor(type, names[i], context));
          }
          return props;
        }
      }

      // context not valid--use the base implementation
      return base.GetProperties(context, value, attributes);
    }

    /// <summary>
    /// Gets a bool value indicating whether this object supports properties.
    /// </summary>
    /// <param name="context">Editing context.</param>
    /// <returns>True if context is not null.</returns>
    public override bool GetPropertiesSupported(ITypeDescriptorContext context)
    {
      if (context != null)
        return true;
      else
        return base.GetPropertiesSupported(context);
    }

    /// <summary>
    /// Returns false to suppress the drop down box.
    /// </summary>
    /// <param name="context">Editing context.</param>
    /// <returns>False.</returns>
    public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
    {
      // No drop-down; flags are edited through the expanded sub-properties instead.
      return false;
    }

    /// <summary>
    /// Defines the EnumFieldDescriptor behaviour.
    /// </summary>
    protected class EnumFieldDescriptor : SimplePropertyDescriptor
    {
      /// <summary>
      /// One bool sub-property standing for a single flag of the enum value being edited.
      /// </summary>
      DisplayAttribute _displayAttribute;
      ITypeDescriptorContext _context;

      /// <summary>
      /// Constructor.
      /// </summary>
      /// <param name="componentType">The type assoicated with the property.</param>
      /// <param name="name">The name of the Enum value.</param>
      /// <param name="context">The editing context.</param>
      public EnumFieldDescriptor(Type componentType, string name, ITypeDescriptorContext context)
        : base(componentType, name, typeof(bool))
      {
        _context = context;

        // Get any display attribute for the property.
        MemberInfo info = componentType.GetMember(name)[0];
        // The display name and description come from a DisplayAttribute on the enum field, falling
        // back to the field name.
        _displayAttribute = info.GetCustomAttributes(typeof(DisplayAttribute), false).Cast<DisplayAttribute>().FirstOrDefault();      
      }

      /// <summary>
      /// Gets the description based on the DisplayAttribute description.
      /// </summary>
      public override string Description
      {
        get
        {
          if (_displayAttribute != null && !string.IsNullOrEmpty(_displayAttribute.Description)) return _displayAttribute.Description;
          return this.Name;
        }
      }

      /// <summary>
      /// Gets the name based on the DisplayAttribute name.
      /// </summary>
      public override string DisplayName
      {
        get
        {
          if (_displayAttribute != null && !string.IsNullOrEmpty(_displayAttribute.Name)) return _displayAttribute.Name;
          return this.Name;
        }
      }

      /// <summary>
      /// Gets the value of the property by ANDing the component with the value of the enum in section.
      /// </summary>
      /// <param name="component">The component.</param>
      /// <returns>TRUE if the enum value is set in the component, otherwise FALSE.</returns>
      public override object GetValue(object component)
      {
        // True when the flag's bit is set. For example, component 5 (0101) with flag 4 gives true,
        // and with flag 2 gives false.
        return !(((int)component & (int)Enum.Parse(this.ComponentType, this.Name)) == 0);
      }

      /// <summary>
      /// Sets the value of the property to the value of the enum. Since we are dealing with flags here, we need to
      /// bitwise OR or AND the component with the value of the enum key we chose.
      /// </summary>
      /// <param name="component">The component.</param>
      /// <param name="value">The value to set.</param>
      public override void SetValue(object component, object value)
      {
        bool bitIsSet = (bool)value;
        
        int newval;
        // Setting ORs the bit in, and clearing ANDs it out: 5 with flag 2 set gives 7, and 7 with
        // flag 2 cleared gives 5.
        if (bitIsSet)
          newval = (int)component | (int)Enum.Parse(this.ComponentType, this.Name);
        else
          newval = (int)component & ~(int)Enum.Parse(this.ComponentType, this.Name);

        // The boxed enum is changed in place through its value__ backing field. The parent
        // descriptor is then invoked, so the owning property's setter stores the new value.
        FieldInfo fieldInfo = component.GetType().GetField("value__", BindingFlags.Instance | BindingFlags.Public);
        fieldInfo.SetValue(component, newval);

        // Manually invoke the value change on the designer.
        _context.PropertyDescriptor.SetValue(_context.Instance, component);

      }

      /// <summary>
      /// Checks whether the property should be serialized by comparing the current value with its default value.
      /// </summary>
      /// <param name="component">The component.</param>
      /// <returns>True if the values differ, false otherwise.</returns>
      public override bool ShouldSerializeValue(object component)
      {
        // A bit that differs from the default marks the flag as changed in the grid; CanResetValue
        // uses the same test.
        return ((bool)this.GetValue(component) != this.GetDefaultValue());
      }

      /// <summary>
      /// Resets the component to its default value.
      /// </summary>
      /// <param name="component">The component.</param>
      public override void ResetValue(object component)
      {
        this.SetValue(component, this.GetDefaultValue());
      }

      /// <summary>
      /// Checks whether a reset is permitted.
      /// </summary>
      /// <param name="component">The component.</param>
      /// <returns>True if the value is different from the default value, false otherwise.</returns>
      public override bool CanResetValue(object component)
      {
        return this.ShouldSerializeValue(component);
      }

      /// <summary>
      /// Gets the default value for the property.
      /// </summary>
      /// <returns>True if the flag is set in the default value, false otherwise.</returns>
      private bool GetDefaultValue()
      {
        // The default comes from the DefaultValueAttribute on the parent property, found by name
        // on its owning type. With no attribute, every flag defaults to false.
        object value = null;

        // Get the default value from the attribute.
        string propertyName = _context.PropertyDescriptor.Name;
        Type componentType = _context.PropertyDescriptor.ComponentType;

        DefaultValueAttribute attrib = (DefaultValueAttribute)Attribute.GetCustomAttribute(componentType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance), typeof(DefaultValueAttribute));
        
        if (attrib != null)
        {
          value = attrib.Value;
        }

        // The cast requires the attribute value to be an int. With 0, as on
        // AttributesToSuppressProperty, every flag defaults to false.
        return value != null && ((int)value & (int)Enum.Parse(this.ComponentType, this.Name)) != 0;

      }

      /// <summary>
      /// Gets the attribute collection that determines whether the property needs to be refreshed when value changes.
      /// </summary>
      public override AttributeCollection Attributes
      {
        get
        {
          // Repaint makes the grid redraw the parent value after a flag toggles.
          return new AttributeCollection(RefreshPropertiesAttribute.Repaint);
        }
      }

    }

  }

}
