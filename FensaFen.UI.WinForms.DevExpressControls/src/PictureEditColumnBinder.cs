#region Using directives

using System;
using DevExpress.XtraEditors.Repository;
using FensaFen.UI;

#endregion

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Adapter to bind image columns to DevExpress <see href="DevExpress.XtraEditors.PictureEdit"/>
  /// controls.
  /// </summary>
  /// <remarks>Not currently used.</remarks>
  public class PictureEditColumnBinder : XtraGridColumnBinder {
    /// <summary>
    /// Grid binder for PictureEdit columns.
    /// </summary>
    public override Type ControlType {
      get { return typeof(DevExpress.XtraEditors.PictureEdit); }
    }
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // A score of zero means this binder is never chosen by fitness.
      return UIFitness.None; // Don't use this one yet
    }
    public override DevExpress.XtraEditors.Repository.RepositoryItem GetColumnEdit() {
      return new RepositoryItemPictureEdit();
    }
  }
}
