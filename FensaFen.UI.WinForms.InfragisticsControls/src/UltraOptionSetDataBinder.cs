/*
 * Fills an UltraOptionSet's items from a ListConverter while holding its data binding so the
 * refill cannot write back to the source, then checks the focused item if nothing is checked. The
 * file also holds a read-only IList property descriptor whose value is a shared empty array of
 * EmptyListItem objects with empty names.
 */
using System;
using System.Collections.Generic;

using Infragistics.Win.UltraWinEditors;
using FensaFen.UI;
using FensaFen.Util;

using System.Windows.Forms;
using System.ComponentModel;
using System.Collections;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  /// <summary>
  /// Binds <see cref="UltraOptionSet"/> <see cref="Control"/>'s Value property to a data element.
  /// </summary>
  public class UltraOptionSetDataBinder : UltraControlDataBinder
  {
    public override Type ControlType
    {
      get { return typeof(UltraOptionSet); }
    }

    protected override double GetBaseFitness(IDataConverter pConverter)
    {
      return GetStandardComboBoxFitness(pConverter) - 2;
    }

    public override void InitializeControl(Control pControl,
      ViewDescriptor pDescriptor)
    {
      base.InitializeControl(pControl, pDescriptor);
      ListConverter lLC = pDescriptor.DataConverter as ListConverter;
      // Controls bound with any other converter get only the base initialization and no items.
      if (lLC == null) return;

      // Populate the option items from the list converter
      UltraOptionSet lComboBox = (UltraOptionSet)pControl;
      Binding lBind = lComboBox.DataBindings[BindingPropertyName];
      if (lBind != null)
      {
        // Don't let the update of the valuelist kick off a databinding refresh
        // Store off the old bind behavior
        DataSourceUpdateMode lOldMode = lBind.DataSourceUpdateMode;
        try
        {
          // While the mode is Never, value changes caused by refilling Items are not pushed to the
          // data source.
          lBind.DataSourceUpdateMode = DataSourceUpdateMode.Never;
          
          UltraFns.GetValueList(lComboBox.Items, lLC, false);
        }
        finally
        {
          // Because this runs in finally, the control is reloaded from the data source and the old
          // mode restored even if filling throws. The reload comes before the restore, so it also
          // cannot write back.
          lBind.ReadValue();
          lBind.DataSourceUpdateMode = lOldMode;
        }
      }
      else
        UltraFns.GetValueList(lComboBox.Items, lLC, false);
      // A negative FocusedIndex means no item has focus and is skipped; otherwise the focused item
      // becomes the checked one when none is checked.
      if (lComboBox.CheckedItem == null && lComboBox.FocusedIndex >= 0)
        lComboBox.CheckedIndex = lComboBox.FocusedIndex;
    }
  }


  internal class UltraSentinelPropertyDescriptor : PropertyDescriptor
  {
    Type mComponentType;
    /// <summary>
    /// This shared zero-length array is returned by GetValue for every component, so the descriptor
    /// always reports an empty list.
    /// </summary>
    private static EmptyListItem[] msEmptyList = new EmptyListItem[] {};


    /// <summary>
    /// pComponentType is only stored so that ComponentType can report it back.
    /// </summary>
    internal UltraSentinelPropertyDescriptor(string pName, Type pComponentType)
      : base(pName, null)
    {
      mComponentType = pComponentType;
    }

    public override bool IsReadOnly
    {
      get { return true; }
    }

    public override Type PropertyType
    {
      get { return typeof(IList); }
    }

    public override object GetValue(object component)
    {
      return msEmptyList;
    }

    public override void SetValue(object component, object value)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    public override Type ComponentType
    {
      get { return mComponentType; }
    }

    public override void ResetValue(object component)
    {
    }

    public override bool CanResetValue(object component)
    {
      return false;
    }

    public override bool ShouldSerializeValue(object component)
    {
      return false;
    }

    
  }
  internal class EmptyListItem
  {
    public EmptyListItem()
    {
      mName = String.Empty;
    }
    private string mName;
    public string Name
    {
      get { return mName; }
    } 
    
  }
}
