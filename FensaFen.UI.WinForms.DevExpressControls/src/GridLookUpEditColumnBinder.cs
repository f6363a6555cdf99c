using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Provides XtraGridBindingManager support for the GridLookUpEdit DevExpress control.
  /// </summary>
  public class GridLookUpEditColumnBinder : XtraGridColumnBinder {
    /// <summary>Returns the type of the control being databound.
    /// </summary>
    /// <value>The type of the GridLookUpEdit</value>
    public override Type ControlType {
      get {
        return typeof (GridLookUpEdit);
      }
    }

    /// <summary>General fitness of what kind of controls should be used for a specified data type or Converter.</summary>
    /// <param name="pConverter">The data converter.</param>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      return base.GetStandardComboBoxFitness(pConverter);
    }

    /// <summary>
    /// Derived classes must override this method to create the column edit
    /// for the XtraGrid column. 
    /// </summary>
    /// <returns>The column edit</returns>
    public override RepositoryItem GetColumnEdit() {
      return new RepositoryItemGridLookUpEdit();
    }

    /// <summary>
    /// Sets the editor properties.
    /// </summary>
    /// <param name="pProperties">The RepositoryItem.</param>
    /// <param name="pConverter">The pConverter.</param>
    public override void SetEditorProperties(RepositoryItem pProperties, IDataConverter pConverter) {
      base.SetEditorProperties(pProperties, pConverter);

      // Casts without checking, so the converter must be a ListConverter.
      ListConverter listConv = (ListConverter) pConverter;
      RepositoryItemGridLookUpEdit properties = (RepositoryItemGridLookUpEdit) pProperties;
      GridLookUpEditDataBinder.ConfigureGridLookUpEdit(listConv, properties);

      // 39:Add a Delete Button to the ComboBoxEdit
      if (listConv.Editability == Editability.Optional && !ContainsDeleteButton(properties.Buttons)) {
        // Inserted at index 0, which moves the existing drop-down button to index 1, hence
        // ActionButtonIndex is set to 1.
        properties.Buttons.Insert(0, new EditorButton(ButtonPredefines.Delete));
        properties.ActionButtonIndex = 1;
        properties.ButtonPressed += ButtonPressedHandler;
      }
    }

    protected virtual void ButtonPressedHandler(object pSender, ButtonPressedEventArgs pArgs) {

      GridLookUpEdit lComboBox = (GridLookUpEdit)pSender;
      if (pArgs.Button.Kind == ButtonPredefines.Delete) {
        // Setting EditValue to null clears the lookup selection.
        lComboBox.EditValue = null;
      }
    }

    private bool ContainsDeleteButton(EditorButtonCollection pButtons) {
      foreach (EditorButton button in pButtons) {
        if (button.Kind == ButtonPredefines.Delete) {
          return true;
        }
      }
      return false;
    }
  }

}
