/*
 * Binds grid columns to a check-box editor. After the base editor setup, it decides whether the
 * editor may show the third, grayed state.
 */
#region Using directives

using System;
using DevExpress.XtraEditors.Repository;
using FensaFen.UI;

#endregion

namespace FensaFen.UI.WinForms.DevExpressControls {

  /// <summary>
  /// Binds a DevExpress <see href="DevExpress.XtraGrid.Columns.GridColumn"/> to a checkbox editor.
  /// </summary>
  public class CheckEditColumnBinder : XtraGridColumnBinder {
    public override Type ControlType {
      get { return typeof(DevExpress.XtraEditors.CheckEdit); }
    }
    protected override double GetBaseFitness(IDataConverter pConverter) {
      return base.GetStandardCheckBoxFitness(pConverter);
    }
    public override DevExpress.XtraEditors.Repository.RepositoryItem GetColumnEdit() {
      return new RepositoryItemCheckEdit();
    }
    public override void SetEditorProperties(DevExpress.XtraEditors.Repository.RepositoryItem pProperties, IDataConverter pConverter) {
      base.SetEditorProperties(pProperties, pConverter);
      SetThreeState(pProperties, pConverter);
    }

    /// <summary>
    /// Grayed state is allowed only for a ThreeStateBooleanConverter whose ThreeState is true and
    /// whose Editability is not ReadOnly; any other converter gets a two-state box. Example:
    /// ThreeState true with ReadOnly gives AllowGrayed false.
    /// </summary>
    static void SetThreeState(DevExpress.XtraEditors.Repository.RepositoryItem pProperties, IDataConverter pConverter) {
      var edit = (RepositoryItemCheckEdit)pProperties;
      var converter = pConverter as ThreeStateBooleanConverter;
      if(converter != null) {
        edit.AllowGrayed = converter.Editability != Editability.ReadOnly && converter.ThreeState;
      } else {
        edit.AllowGrayed = false;
      }

    }
  }
}
