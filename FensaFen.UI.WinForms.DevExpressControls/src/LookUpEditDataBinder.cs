/*
 * Binds list-backed values to a stand-alone LookUpEdit control. InitializeControl sets the data
 * source, members and single display column on every call. It attaches the CloseUp handler and the
 * optional Delete button only when the control is not already bound. UnInitializeControl detaches
 * the CloseUp handler, and a close-up with no value cancels the pending edit on the control's
 * binding.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using FensaFen.UI;

#endregion

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Binds a DevExpress <see href="DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit"/> to a DevExpress 
  /// <see href="DevExpress.XtraEditors.LookUpEdit"/>
  /// </summary>
  public class LookUpEditDataBinder : DevExpressDataBinder {
    public override Type ControlType {
      get { return typeof(DevExpress.XtraEditors.LookUpEdit); }
    }

    protected override double GetBaseFitness(IDataConverter pConverter) {
      return base.GetStandardComboBoxFitness(pConverter);
    }

    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);

      // If the converter is not a ListConverter, only the base initialization is applied.
      ListConverter converter = pDescriptor.DataConverter as ListConverter;
      if(converter == null)
        return;
      LookUpEdit edit = (LookUpEdit)pControl;

      RepositoryItemLookUpEdit properties = edit.Properties;
      properties.ShowHeader = false;
      properties.DataSource = converter.List;
      properties.DisplayMember = converter.DisplayMember;
      properties.ValueMember = converter.ValueMember;
      
      properties.Columns.Clear();
      properties.Columns.Add(new LookUpColumnInfo(converter.DisplayMember));

      // Avoid issues with "EditValue" member
      if(properties.NullText.IndexOf("EditValue") >= 0)
        properties.NullText = string.Empty;

      // Event wiring runs only when AlreadyBound returns false, so a control that is already bound
      // keeps its existing handlers instead of receiving a second set.
      if(!AlreadyBound(pControl)) {
        edit.CloseUp += new CloseUpEventHandler(this.CloseUpHandler);

        if(converter.Editability == Editability.Optional && !ContainsDeleteButton(properties.Buttons)) {
          properties.Buttons.Insert(0, new EditorButton(ButtonPredefines.Delete));
          properties.ActionButtonIndex = 1;
          properties.ButtonPressed += new ButtonPressedEventHandler(this.ButtonPressedHandler);
        }
      }
    }

    /// <summary>
    /// Only the CloseUp handler is removed; the Delete button and its ButtonPressed handler stay on
    /// the properties.
    /// </summary>
    public override void UnInitializeControl(Control pControl) {
      var edit = (LookUpEdit)pControl;
      edit.CloseUp -= new CloseUpEventHandler(this.CloseUpHandler);
    }

    /// <summary>
    /// A null close-up value calls CancelCurrentEdit on the binding's manager, discarding the
    /// pending change instead of writing null; the binding is found by BindingPropertyName and cast
    /// to FensaFenBinding.
    /// </summary>
    protected virtual void CloseUpHandler(object pSender, CloseUpEventArgs pArgs) {
      if(pArgs.Value == null) {
        LookUpEdit edit = (LookUpEdit)pSender;
        FensaFenBinding binding = (FensaFenBinding)edit.DataBindings[BindingPropertyName];
        binding.BindingManagerBase.CancelCurrentEdit();
      }
    }

    /// <summary>
    /// The sender is cast to LookUpEdit; the Delete button clears the value by setting EditValue to
    /// null.
    /// </summary>
    protected virtual void ButtonPressedHandler(object pSender, ButtonPressedEventArgs pArgs) {
      LookUpEdit edit = (LookUpEdit)pSender;
      // Delete button
      if(pArgs.Button.Kind == ButtonPredefines.Delete) edit.EditValue = null;
    }

    private bool ContainsDeleteButton(EditorButtonCollection pButtons) {
      foreach(EditorButton button in pButtons)
        if(button.Kind == ButtonPredefines.Delete) return true;
      return false;
    }
  }
}
