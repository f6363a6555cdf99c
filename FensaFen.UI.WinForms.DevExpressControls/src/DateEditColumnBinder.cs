/*
 * Sets up an XtraGrid column to edit dates through a RepositoryItemDateEdit.
 * XtraGridColumnBinder.BindColumn first runs SetColumnProperties, which installs the item from
 * GetColumnEdit when the column's editor is missing or of another type. It then runs
 * SetEditorProperties on that editor, where the base applies editability, colors and no border,
 * and sets the date display and edit formats for a DateConverter.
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
  public class DateEditColumnBinder : XtraGridColumnBinder {

    /// <summary>
    /// 
    /// </summary>
    [Category("Property")]
    [Description("Returns the control type")]
    public override Type ControlType {
      get { return typeof (DateEdit); }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="pConverter"></param>
    /// <returns></returns>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Uses the standard date-picker score unchanged, while TimeEditDataBinder subtracts 2 from
      // the same score.
      return GetStandardDatePickerFitness(pConverter);
    }

    /// <summary>
    /// </summary>
    /// <returns></returns>
    public override RepositoryItem GetColumnEdit() {
      // A new item is made on each call, but SetColumnProperties compares only its type with the
      // column's editor, so an existing RepositoryItemDateEdit is kept.
      return new RepositoryItemDateEdit();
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
      var editor = ((RepositoryItemDateEdit) pProperties);
    }
  }
}
