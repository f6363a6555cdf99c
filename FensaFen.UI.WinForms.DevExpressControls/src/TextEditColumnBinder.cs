/*
 * Sets up an XtraGrid column to edit text through a RepositoryItemTextEdit.
 * XtraGridColumnBinder.BindColumn runs SetColumnProperties first, which sets the field name,
 * installs this editor if the column holds another type, and hooks the converter adapter events.
 * It then runs SetEditorProperties, where this class adds the TextConverter's MaxLength after the
 * base has applied editability, colors, no border and formats.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using FensaFen.Util;
using Control=System.Windows.Forms.Control;
using TextBox = System.Windows.Forms.TextBox;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// 
  /// </summary>
  public class TextEditColumnBinder : XtraGridColumnBinder {

    /// <summary>
    /// 
    /// </summary>
    [Category("Property")]
    [Description("Returns the control type")]
    public override Type ControlType {
      get { return typeof (TextEdit); }


    } 

    /// <summary>
    /// 
    /// </summary>
    /// <param name="pConverter"></param>
    /// <returns></returns>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Returns the same score as TextEditDataBinder, so the grid and form text editors rank alike
      // for a converter.
      return GetStandardTextBoxFitness(pConverter);
    }

    /// <summary>
    /// </summary>
    /// <returns></returns>
    public override RepositoryItem GetColumnEdit() {
      return new RepositoryItemTextEdit();
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="pColumn"></param>
    /// <param name="pDescriptor"></param>
    public override void SetColumnProperties(GridColumn pColumn, ViewDescriptor pDescriptor) {
      base.SetColumnProperties(pColumn, pDescriptor);
    }


    /// <summary>
    /// 
    /// </summary>
    /// <param name="pProperties"></param>
    /// <param name="pConverter"></param>
    public override void SetEditorProperties(RepositoryItem pProperties, IDataConverter pConverter) {
      base.SetEditorProperties(pProperties, pConverter);
      var editor = ((RepositoryItemTextEdit) pProperties);
      // Only a TextConverter carries a length limit; for any other converter the item's MaxLength
      // is left as it is.
      if (pConverter is TextConverter)
        editor.MaxLength = ((TextConverter) pConverter).MaxLength;
    }
  }
}
