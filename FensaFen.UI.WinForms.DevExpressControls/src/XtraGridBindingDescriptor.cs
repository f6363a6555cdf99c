#region Using directives

using System;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using FensaFen.Util;
using DevExpress.XtraPrinting;
using FensaFen.UI;

#endregion

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Encapsulates data related to binding a list to a <see href="XtraGrid"/> column.
  /// </summary>
  /// <remarks>See  <see href="GridBindingDescriptor"/> for more information.</remarks>
  /// <seealso href="GridBindingDescriptor"/>
  [
  // Associates a design-time type converter to the XtraGridBindingDescriptor class.
  TypeConverter("FensaFen.UI.WinForms.DevExpressControls.Design.XtraGridBindingDescriptorTypeConverter, FensaFen.UI.WinForms.DevExpressControls.v13_1_5.Design")
  ]
  public class XtraGridBindingDescriptor : GridBindingDescriptor {

    /// <summary>
    /// Stays null until SetColumn runs, and RefreshCore does nothing while it is null.
    /// </summary>
    GridColumn mColumn;

    public XtraGridBindingDescriptor(ViewDescriptor pViewDescriptor) : this(null, pViewDescriptor) {}

    /// <summary>
    /// An explicit control type overrides the fitness lookup; with null, the best-scoring binder
    /// for the converter chooses the type.
    /// </summary>
    public XtraGridBindingDescriptor(Type pControlType, ViewDescriptor pViewDescriptor) : base(pViewDescriptor) {
      // If Control type is not null the user has explicitly set it, use that instead
      if(pControlType != null) {
        mControlType = pControlType;
      } else {
        XtraGridColumnBinder binder = XtraGridBinderMap.GetDataBinder(pViewDescriptor.DataConverter);
        // Fails at construction instead of leaving the descriptor with no control type.
        if(binder == null) throw new NotSupportedException("No XtraGridColumnBinder is compatible with column " + pViewDescriptor.DisplayName + ". Are you missing an assembly reference?");
        mControlType = binder.PreferredControlType;
      }
    }
    public XtraGridBindingDescriptor(string pColumnTitle, Type pObjectType, string pPropertyPath)
      : this(pColumnTitle, pObjectType, pPropertyPath, null, null) { }
    public XtraGridBindingDescriptor(string pColumnTitle, Type pObjectType, string pPropertyPath, Type pControlType)
      : this(pColumnTitle, pObjectType, pPropertyPath, null, pControlType) { }
    public XtraGridBindingDescriptor(string pColumnTitle, Type pObjectType, string pPropertyPath, IDataConverter pConverter)
      : this(pColumnTitle, pObjectType, pPropertyPath, pConverter, null) { }
    /// <summary>
    /// Builds a new ViewDescriptor from the title, type and path; a null converter is passed on to
    /// ViewDescriptor as it stands.
    /// </summary>
    public XtraGridBindingDescriptor(string pColumnTitle, Type pObjectType, string pPropertyPath, IDataConverter pConverter, Type pControlType)
      : this(pControlType, new ViewDescriptor(pColumnTitle, pObjectType, pPropertyPath, pConverter)) { }


    /// <summary>
    /// Gets the XtraGrid column that is associated with this binding.
    /// </summary>
    public GridColumn Column {
      get { return mColumn; }
    }
    protected override void RefreshCore() {
      if(Column == null) return;
      // Here the binder is looked up by control type, not by converter, so an explicitly chosen
      // control type is kept on refresh.
      Type controlType = ControlType;
      XtraGridColumnBinder binder = XtraGridBinderMap.GetDataBinder(controlType);
      // Creates repository item if needed, for correct data converter
      binder.BindColumn(this);
    }

    /// <summary>
    /// Internal so only this assembly links a descriptor to its grid column.
    /// </summary>
    internal void SetColumn(GridColumn pColumn) {
      mColumn = pColumn;
    }
  }
}
