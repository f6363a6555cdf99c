/*
 * Describes one grid column binding: which property is shown, through which converter, which
 * control type edits it, and the UltraGridColumn it is attached to. Every constructor ends in the
 * one taking a control type and ViewDescriptor, which picks the control type from the column
 * binder map when none is given. RefreshCore hands the descriptor to the binder for its control
 * type once SetColumn has attached a column. The collection class builds descriptors against its
 * BoundType and finds or removes them by column or property path.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using FensaFen.Util;
using Infragistics.Win.UltraWinGrid;

namespace FensaFen.UI.WinForms.InfragisticsControls {
  /// <summary>
  /// The design-time converter is named by string, so this assembly needs no compile-time reference
  /// to the design assembly.
  /// </summary>
  [TypeConverter("FensaFen.UI.WinForms.InfragisticsControls.Design.UltraGridBindingDescriptorTypeConverter, FensaFen.UI.WinForms.InfragisticsControls.v17_1.Design")]
  public class UltraGridBindingDescriptor : GridBindingDescriptor {

    public UltraGridBindingDescriptor(ViewDescriptor pViewDescriptor) : this(null, pViewDescriptor) {
    }

    public UltraGridBindingDescriptor(Type pControlType, ViewDescriptor pViewDescriptor) : base(pViewDescriptor) {

      if (pControlType != null) {
        mControlType = pControlType;
      }
      else {
        // With no control type given, the binder best fitted to the converter decides; a null
        // answer ends construction with NotSupportedException.
        UltraGridColumnBinder binder = UltraGridBinderMap.GetDataBinder(pViewDescriptor.DataConverter);
        if (binder == null) {
          throw new NotSupportedException("No UltraGridColumnBinder is compatible with column " + pViewDescriptor.DisplayName + ". Are you missing an assembly reference?");
        }
        else {
          mControlType = binder.PreferredControlType;
        }
      }
    }

    public UltraGridBindingDescriptor(string pColumnTitle, Type pObjectType, string pPropertyPath) : this(pColumnTitle, pObjectType, pPropertyPath, null, null) {
    }

    public UltraGridBindingDescriptor(string pColumnTitle, Type pObjectType, string pPropertyPath, Type pControlType) : this(pColumnTitle, pObjectType, pPropertyPath, null, pControlType) {
    }

    public UltraGridBindingDescriptor(string pColumnTitle, Type pObjectType, string pPropertyPath, IDataConverter pConverter) : this(pColumnTitle, pObjectType, pPropertyPath, pConverter, null) {
    }

    /// <summary>
    /// All the title and path overloads build a ViewDescriptor here; a null converter or control
    /// type is passed on unchanged.
    /// </summary>
    public UltraGridBindingDescriptor(string pColumnTitle, Type pObjectType, string pPropertyPath, IDataConverter pConverter, Type pControlType) : this(pControlType, new ViewDescriptor(pColumnTitle, pObjectType, pPropertyPath, pConverter)) {
    }

    public UltraGridColumn Column {
      get {
        return mColumn;
      }
    }

    protected override void RefreshCore() {
      // Refresh does nothing until SetColumn has attached a column.
      if (Column == null) {
        return;
      }
      UltraGridBinderMap.GetDataBinder(this.ControlType).BindColumn(this);
    }

    /// <summary>
    /// Internal, so only this assembly attaches columns.
    /// </summary>
    internal void SetColumn(UltraGridColumn pColumn) {
      mColumn = pColumn;
    }

    private UltraGridColumn mColumn;
  }

  public class UltraGridBindingDescriptorCollection : BindingDescriptorCollection {

    public UltraGridBindingDescriptorCollection() {
    }

    public UltraGridBindingDescriptor Add(string pColumnTitle, string pPropertyPath) {
      return Add(pColumnTitle, pPropertyPath, null, null);
    }

    public UltraGridBindingDescriptor Add(string pColumnTitle, string pPropertyPath, IDataConverter pConverter) {
      return Add(pColumnTitle, pPropertyPath, pConverter, null);
    }

    public UltraGridBindingDescriptor Add(string pColumnTitle, string pPropertyPath, Type pControlType) {
      return Add(pColumnTitle, pPropertyPath, null, pControlType);
    }

    public UltraGridBindingDescriptor Add(string pColumnTitle, string pPropertyPath, IDataConverter pConverter, Type pControlType) {
      // These overloads need BoundType because the ViewDescriptor is built against it; without it
      // they throw before anything is added.
      if (BoundType == null) {
        throw new InvalidOperationException("Datasource or BoundType must be set before adding bindings with this signature.");
      }
      UltraGridBindingDescriptor descriptor = new UltraGridBindingDescriptor(pColumnTitle, BoundType, pPropertyPath, pConverter, pControlType);
      this.Add(descriptor);
      return descriptor;
    }

    public UltraGridBindingDescriptor Add(ViewDescriptor pViewDescriptor) {
      return Add(pViewDescriptor, null);
    }

    public UltraGridBindingDescriptor Add(ViewDescriptor pViewDescriptor, Type pControlType) {
      UltraGridBindingDescriptor descriptor = new UltraGridBindingDescriptor(pControlType, pViewDescriptor);
      this.Add(descriptor);
      return descriptor;
    }

    public UltraGridBindingDescriptor Add(UltraGridBindingDescriptor pDescriptor) {
      // The other Add overloads end here, adding the descriptor straight to the inner List.
      this.List.Add(pDescriptor);
      return pDescriptor;
    }

    public UltraGridBindingDescriptor Get(UltraGridColumn pColumn) {
      // Linear search by reference; returns null when no descriptor holds this column.
      foreach (UltraGridBindingDescriptor descriptor in List) {
        if (descriptor.Column == pColumn) {
          return descriptor;
        }
      }
      return null;
    }

    public UltraGridBindingDescriptor Get(string pPropertyPath) {
      return (UltraGridBindingDescriptor) base.Get(pPropertyPath);
    }

    public void Remove(UltraGridBindingDescriptor pDescriptor) {
      // A null descriptor is ignored, which makes Remove by column a no-op when no descriptor
      // matches.
      if (pDescriptor == null) {
        return;
      }
      this.List.Remove(pDescriptor);
    }

    public void Remove(UltraGridColumn pColumn) {
      UltraGridBindingDescriptor descriptor = Get(pColumn);
      Remove(descriptor);
    }

    public void Remove(string pPropertyPath) {
      UltraGridBindingDescriptor descriptor = Get(pPropertyPath);
      Remove(descriptor);
    }

    /// <summary>
    /// Hides the base indexer to return the typed descriptor; the cast throws if the base list
    /// holds another type.
    /// </summary>
    public  new UltraGridBindingDescriptor this[int pIndex] {
      get { return (UltraGridBindingDescriptor) base[pIndex]; }
    }

    protected override Type CollectionType {
      get {
        return typeof(UltraGridBindingDescriptor);
      }
    }

  }

}
