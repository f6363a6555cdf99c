/*
 * Supplies a button-edit editor for grid columns and ranks itself just below the standard text-box
 * score, so it is picked only when no other binder scores higher for the converter. Its editor
 * setup runs the base step, then copies a text length limit when the converter provides one.
 */
#region Using directives

using System;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using FensaFen.UI;

#endregion

namespace FensaFen.UI.WinForms.DevExpressControls {

  public class ButtonEditColumnBinder : XtraGridColumnBinder {
    public override Type ControlType {
      get { return typeof(DevExpress.XtraEditors.ButtonEdit); }
    }
    /// <summary>
    /// Example: if the standard text-box fitness for a converter is 50, this returns 49, so a
    /// binder that returns the plain standard value wins.
    /// </summary>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Low fitness makes this the last resort if no other controls better the convert type
      return base.GetStandardTextBoxFitness(pConverter) - 1;
    }
    public override DevExpress.XtraEditors.Repository.RepositoryItem GetColumnEdit() {
      return new RepositoryItemButtonEdit();
    }
    public override void SetColumnProperties(DevExpress.XtraGrid.Columns.GridColumn pColumn, ViewDescriptor pDescriptor) {
      base.SetColumnProperties(pColumn, pDescriptor);
    }
    public override void SetEditorProperties(RepositoryItem pProperties, IDataConverter pConverter) {
      base.SetEditorProperties(pProperties, pConverter);
      // The cast expects the item made by GetColumnEdit and throws InvalidCastException for any
      // other item type; only a TextConverter supplies MaxLength, so other converters leave the
      // editor's limit unchanged.
      var edit = (RepositoryItemButtonEdit)pProperties;
      if (pConverter is TextConverter) 
        edit.MaxLength = ((TextConverter)pConverter).MaxLength;
    }
  }
}
