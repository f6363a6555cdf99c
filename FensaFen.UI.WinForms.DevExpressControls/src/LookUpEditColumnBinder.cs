/*
 * Binds list-backed grid columns to a look-up editor. It uses the standard combo-box fitness and
 * points the editor at the converter's list, display member and value member, showing one column.
 * For optional values it also adds a Delete button that clears the cell.
 */
#region Using directives

using System;
using System.Collections.Generic;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using FensaFen.UI;

#endregion

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Binds a DevExpress <see href="DevExpress.XtraGrid.Columns.GridColumn"/> to a DevExpress 
  /// <see href="DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit"/> edit control.
  /// </summary>
  public class LookUpEditColumnBinder : XtraGridColumnBinder {
    public override Type ControlType {
      get { return typeof(DevExpress.XtraEditors.LookUpEdit); }
    }
    protected override double GetBaseFitness(IDataConverter pConverter) {
      return base.GetStandardComboBoxFitness(pConverter);
    }
    public override DevExpress.XtraEditors.Repository.RepositoryItem GetColumnEdit() {
      return new RepositoryItemLookUpEdit();
    }
    public override void SetEditorProperties(DevExpress.XtraEditors.Repository.RepositoryItem pProperties,
                                             IDataConverter pConverter) {
      base.SetEditorProperties(pProperties, pConverter);

      // The cast expects a ListConverter; any other converter type throws InvalidCastException.
      ListConverter converter = (ListConverter)pConverter;
      RepositoryItemLookUpEdit edit = (RepositoryItemLookUpEdit)pProperties;
      edit.DataSource = converter.List;
      edit.DisplayMember = converter.DisplayMember;
      edit.ValueMember = converter.ValueMember;

      // Clearing the columns and adding one makes the drop-down show only the display member, with
      // no header.
      edit.Columns.Clear();
      edit.Columns.Add(new LookUpColumnInfo(converter.DisplayMember));
      edit.ShowHeader = false;
      // Avoid issues with "EditValue" member
      if(edit.NullText.IndexOf("EditValue") >= 0) 
        edit.NullText = string.Empty;

      // The ContainsDeleteButton check stops a second button and a second handler from being added
      // when the same repository item is set up again.
      if(converter.Editability == Editability.Optional && !ContainsDeleteButton(edit.Buttons)) {
        // Inserting at index 0 moves the previously first button to index 1, and ActionButtonIndex
        // follows it there.
        edit.Buttons.Insert(0, new EditorButton(ButtonPredefines.Delete));
        edit.ActionButtonIndex = 1;
        edit.ButtonPressed += new ButtonPressedEventHandler(this.ButtonPressedHandler);
      }
    }
    /// <summary>
    /// The sender is cast to LookUpEdit; only the Delete button acts, by setting EditValue to null,
    /// and other buttons are ignored.
    /// </summary>
    protected virtual void ButtonPressedHandler(object pSender, ButtonPressedEventArgs pArgs) {
      LookUpEdit edit = (LookUpEdit)pSender;
      // Delete button
      if(pArgs.Button.Kind == ButtonPredefines.Delete) edit.EditValue = null;
    }
    /// <summary>
    /// Scans the buttons one by one and matches on button kind alone.
    /// </summary>
    private bool ContainsDeleteButton(EditorButtonCollection pButtons) {
      foreach(EditorButton button in pButtons)
        if(button.Kind == ButtonPredefines.Delete) return true;
      return false;
    }
  }
}
