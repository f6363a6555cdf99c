/*
 * A typed collection of XtraGridBindingDescriptor objects. The Add overloads all build or accept a
 * descriptor and append it to the underlying List. Get finds a descriptor by grid column or
 * property path, and Remove deletes by descriptor, column or path. Overloads taking a title and
 * property path build against BoundType, which must be set first.
 */
#region Using directives

using System;
using System.Windows.Forms;
using System.Collections.Generic;
using DevExpress.XtraGrid.Columns;
using FensaFen.UI;

#endregion

namespace FensaFen.UI.WinForms.DevExpressControls {

  public class XtraGridBindingDescriptorCollection : BindingDescriptorCollection {

    public XtraGridBindingDescriptorCollection() : base() { }

    /// <summary>
    /// Passing null for both the converter and the control type lets the descriptor constructor
    /// pick a control type from a matching binder, and that constructor throws
    /// NotSupportedException if no binder matches.
    /// </summary>
    public XtraGridBindingDescriptor Add(string pColumnTitle, string pPropertyPath) {
      return Add(pColumnTitle, pPropertyPath, null, null);
    }
    public XtraGridBindingDescriptor Add(string pColumnTitle, string pPropertyPath, IDataConverter pConverter) {
      return Add(pColumnTitle, pPropertyPath, pConverter, null);
    }
    public XtraGridBindingDescriptor Add(string pColumnTitle, string pPropertyPath, Type pControlType) {
      return Add(pColumnTitle, pPropertyPath, null, pControlType);
    }
    public XtraGridBindingDescriptor Add(string pColumnTitle, string pPropertyPath, IDataConverter pConverter,
            Type pControlType) {

      // Without BoundType there is no object type to resolve pPropertyPath against, so these
      // overloads fail early with InvalidOperationException.
      if(BoundType == null) throw new System.InvalidOperationException(
        "Datasource or BoundType must be set before adding bindings with this signature.");

      XtraGridBindingDescriptor desc = new XtraGridBindingDescriptor(pColumnTitle,
        BoundType, pPropertyPath, pConverter, pControlType);
      
      // Appends through the typed Add overload, which adds to the base List.
      Add(desc);
      return desc;
    }

    public XtraGridBindingDescriptor Add(ViewDescriptor pViewDescriptor) {
      return Add(pViewDescriptor, null);
    }
    public XtraGridBindingDescriptor Add(ViewDescriptor pViewDescriptor, Type pControlType) {
      XtraGridBindingDescriptor desc = new XtraGridBindingDescriptor(pControlType, pViewDescriptor);
      Add(desc);

      return desc;
    }

    public XtraGridBindingDescriptor Add(XtraGridBindingDescriptor pDescriptor) {
      // Nothing checks for duplicates; if the same column is bound twice, Get(GridColumn) returns
      // the first match.
      List.Add(pDescriptor);
      return pDescriptor;
    }
    /// <summary>
    /// Compares Column by reference and returns null when nothing matches; a descriptor whose
    /// column has not yet been set matches a null argument.
    /// </summary>
    public XtraGridBindingDescriptor Get(GridColumn pColumn) {
      foreach(XtraGridBindingDescriptor descriptor in List) {
        if(descriptor.Column == pColumn)
          return descriptor;
      }
      return null;
    }
    public XtraGridBindingDescriptor Get(string pPropertyPath) {
      return (XtraGridBindingDescriptor)base.Get(pPropertyPath);
    }
    /// <summary>
    /// A null descriptor is ignored, so the column and path overloads do nothing when their lookup
    /// finds no match.
    /// </summary>
    public void Remove(XtraGridBindingDescriptor pDescriptor) {
      if(pDescriptor == null) return;
      List.Remove(pDescriptor);
    }
    public void Remove(GridColumn pColumn) {
      XtraGridBindingDescriptor toRemove = Get(pColumn);
      Remove(toRemove);
    }
    public void Remove(string pPropertyPath) {
      XtraGridBindingDescriptor toRemove = Get(pPropertyPath);
      Remove(toRemove);
    }
    /// <summary>
    /// Hides the base indexer to return the typed descriptor; the cast throws if a different object
    /// type was stored.
    /// </summary>
    public new XtraGridBindingDescriptor this[int pIndex] {
      get { return (XtraGridBindingDescriptor)base[pIndex]; }
    }
    /// <summary>
    /// Reports the element type to the base collection.
    /// </summary>
    protected override Type CollectionType {
      get {
        return typeof(XtraGridBindingDescriptor);
      }
    }
  }
}
