using System;
using System.Windows.Forms;

using FensaFen.UI;
using FensaFen.UI.WinForms;

using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// DataBinder implementation for binding to the DevExpress.XtraEditors.GridLookUpEdit class.
  /// </summary>
  public class GridLookUpEditDataBinder : DevExpressDataBinder {

    /// <summary>
    /// Returns the preferred control type for the binder.
    /// </summary>
    public override Type ControlType {
      get {
        return typeof(GridLookUpEdit);
      }
    }

    /// <summary>
    /// Returns the default fitness provided by this binder for DataConverters by convention
    /// either of type ListConverter or of type EnumeratedConverter.
    /// </summary>
    /// <param name="pConverter">DataConverter target for binding.</param>
    /// <returns></returns>
    protected override double GetBaseFitness(IDataConverter pConverter) {

      return GetStandardComboBoxFitness(pConverter);

    }

    /// <summary>
    /// Initializes DevExpress.XtraEditors.GridLookUpEdit to a state supporting binding.
    /// </summary>
    /// <param name="pControl">DevExpress.XtraEditors.GridLookUpEdit control</param>
    /// <param name="pDescriptor">The associated ViewDescriptor.</param>
    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {

      base.InitializeControl(pControl, pDescriptor);

      FensaFen.UI.ListConverter converter = pDescriptor.DataConverter
        as FensaFen.UI.ListConverter;

      // Only list converters get a lookup data source and delete button; any other converter
      // leaves the control with just the base initialization.
      if (converter == null) return;

      GridLookUpEdit lookUpEdit = (GridLookUpEdit)pControl;
      RepositoryItemGridLookUpEdit properties = lookUpEdit.Properties;

      ConfigureGridLookUpEdit(converter, properties);

      // Skipped on rebinding so the CloseUp and ButtonPressed handlers are attached once;
      // attaching again would run each handler twice per event.
      if (!AlreadyBound(pControl)) {

        lookUpEdit.CloseUp += new CloseUpEventHandler(CloseUpHandler);

        // The check on existing buttons keeps repeated initialization from adding a second minus
        // button.
        if (converter.Editability == Editability.Optional && !ContainsDeleteButton(properties.Buttons)) {
          properties.Buttons.Insert(0, new EditorButton(ButtonPredefines.Minus));
          // The minus button is inserted at index 0, so the drop-down button moves to index 1 and
          // must stay the action button.
          properties.ActionButtonIndex = 1;
          properties.ButtonPressed += new ButtonPressedEventHandler(ButtonPressedHandler);
        }
      }
    }

    /// <summary>
    /// Resets an initialized control so it can be bound to another data record or converter.
    /// </summary>
    /// <param name="pControl">The control to Uninitialize.</param>
    public override void UnInitializeControl(Control pControl) {
      GridLookUpEdit comboControl = (GridLookUpEdit)pControl;
      comboControl.CloseUp -= new CloseUpEventHandler(CloseUpHandler);
    }

    internal static void ConfigureGridLookUpEdit(ListConverter listConverter, RepositoryItemGridLookUpEdit properties) {
      var view = properties.View;
      // Turned off before the data source is assigned so the view does not generate a column for
      // every field of the list items.
      view.OptionsBehavior.AutoPopulateColumns = false;

      properties.DataSource = listConverter.List;
      properties.DisplayMember = listConverter.DisplayMember;
      properties.ValueMember = listConverter.ValueMember;

      view.BestFitColumns();
      view.OptionsView.ShowColumnHeaders = false;
      view.OptionsView.ColumnAutoWidth = true;
      view.OptionsView.ShowIndicator = false;

      var cols = view.Columns;
      // The lookup shows only the display member, as a single headerless column.
      cols.Clear();
      var col = cols.AddField(listConverter.DisplayMember);
      col.VisibleIndex = 0;

      // A null text containing "EditValue" is replaced with an empty string so an empty value
      // shows a blank box.
      if (properties.NullText.IndexOf("EditValue") >= 0) {
        properties.NullText = string.Empty;
      }
    }

    protected virtual void CloseUpHandler(object pSender, CloseUpEventArgs pArgs) {
      // A null value on close-up cancels the pending edit on the bound record rather than writing
      // null into it.
      if (pArgs.Value == null) {
        var lookUpEdit = (GridLookUpEdit)pSender;
        var binding = (FensaFenBinding)lookUpEdit.DataBindings[BindingPropertyName];
        binding.BindingManagerBase.CancelCurrentEdit();
      }
    }

    protected virtual void ButtonPressedHandler(object pSender, ButtonPressedEventArgs pArgs) {
      var comboControl = (GridLookUpEdit)pSender;
      if (pArgs.Button.Kind == ButtonPredefines.Minus) {
        // Setting EditValue to null clears the selection through the binding.
        comboControl.EditValue = null;
      }
    }

    private bool ContainsDeleteButton(EditorButtonCollection pButtons) {
      foreach (EditorButton button in pButtons) {
        if (button.Kind == ButtonPredefines.Minus) {
          return true;
        }
      }
      return false;
    }
  }

}
