#region Using directives

using System;
using DevExpress.XtraEditors.Repository;
using FensaFen.UI;

#endregion

namespace FensaFen.UI.WinForms.DevExpressControls {
  
  /// <summary>
  /// Binds a DevExpress <see href="DevExpress.XtraGrid.Columns.GridColumn"/> to a time editor.
  /// </summary>
  /// <remarks>Time Edit is less preferred than other date binders because it does not show
  /// the date portion of the date/time scalar.</remarks>
  public class TimeEditColumnBinder : XtraGridColumnBinder {
    public override Type ControlType {
      get { return typeof(DevExpress.XtraEditors.TimeEdit); }
    }
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Two points below the date picker score, so a date editor wins when both fit.
      return base.GetStandardDatePickerFitness(pConverter) - 2; // Slightly lower fitness cause this one only gives time portion - no date
    }
    public override DevExpress.XtraEditors.Repository.RepositoryItem GetColumnEdit() {
      return new RepositoryItemTimeEdit();
    }
  }
}
