using System;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.DevExpressControls {

  /// <summary>
  /// Provides XtraGridBindingManager support for the SpinEdit DevExpress control.
  /// </summary>
  public class SpinEditColumnBinder : XtraGridColumnBinder {

    /// <summary>
    /// Returns the type of the control being databound.
    /// </summary>
    /// <value>The type of the SpinEdit</value>
    public override Type ControlType {
      get {
        return typeof(SpinEdit);
      }
    }

    /// <summary>
    /// General fitness of what kind of controls should be used for a specified data type or Converter.
    /// </summary>
    /// <param name="pConverter">The data converter.</param>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Any numeric converter, editable or not, scores 50.
      if (! (pConverter is NumericConverter)) {
        return UIFitness.None;
      }
      return UIFitness.Moderate;
    }

    /// <summary>
    /// Derived classes must override this method to create the column edit
    /// for the XtraGrid column. 
    /// </summary>
    /// <returns>The column edit</returns>
    public override RepositoryItem GetColumnEdit() {
      return new RepositoryItemSpinEdit();
    }

    /// <summary>
    /// Sets the column properties.
    /// </summary>
    /// <param name="pColumn">The GridColumn.</param>
    /// <param name="pDescriptor">The pDescriptor.</param>
    public override void SetColumnProperties(DevExpress.XtraGrid.Columns.GridColumn pColumn, ViewDescriptor pDescriptor) {
      base.SetColumnProperties(pColumn, pDescriptor);
    }

    /// <summary>
    /// Sets the editor properties.
    /// </summary>
    /// <param name="pProperties">The RepositoryItem.</param>
    /// <param name="pConverter">The converter.</param>
    public override void SetEditorProperties(RepositoryItem pProperties, IDataConverter pConverter) {
      base.SetEditorProperties(pProperties, pConverter);
      RepositoryItemSpinEdit spin = (RepositoryItemSpinEdit) pProperties;
      // Base setup still runs for a null converter; only range limits are skipped.
      if (pConverter == null) {
        return;
      }

      if (pConverter is NumericRangeConverter) {
        // Range bounds are converted to decimal because the spin editor's limits are decimal.
        spin.MaxValue = Convert.ToDecimal(((NumericRangeConverter) pConverter).MaxValue);
        spin.MinValue = Convert.ToDecimal(((NumericRangeConverter) pConverter).MinValue);
      }
    }
  }

}
