namespace FensaFen.UI.WinForms.InfragisticsControls {
using System;
using System.Windows.Forms;

using FensaFen.UI;
using FensaFen.UI.WinForms;

using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinGrid;

	/// <summary>
	/// A class that associates a boolean condition in the data store with a Checkbox, Radio Button or Toggle Button in the UI. These controls represent three different UI styles that are otherwise semantically identical.
	/// </summary>
	public class UltraCheckEditorColumnBinder : UltraGridColumnBinder {
		/// <summary>
		/// Column binder that renders boolean data as an UltraCheckEditor.
		/// </summary>
		override public Type ControlType { get { return typeof(UltraCheckEditor); } }

		protected override double GetBaseFitness(IDataConverter pConverter) {
			return GetStandardCheckBoxFitness(pConverter);
		}

		public override object GetColumnEdit() {
			return new UltraCheckEditor();
		}
		public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor) {
			base.BindColumn(pBindingDescriptor);
			// call the base before setting these properties
			var col = pBindingDescriptor.Column;
			var view = pBindingDescriptor.ViewDescriptor;
			var vUserConv = view.UserSpecifiedConverter;
			var vConv = view.DataConverter;
			// The style is forced only when a user converter exists, and unlike other binders it
			// overrides any style already set.
			if (vUserConv != null) {
				if (vConv is ThreeStateBooleanConverter) {
					var conv = (ThreeStateBooleanConverter)vConv;
					// ReadOnly always gives a two-state box, even for a three-state converter.
					col.Style = conv.Editability == Editability.ReadOnly ?
						Infragistics.Win.UltraWinGrid.ColumnStyle.CheckBox :
						conv.ThreeState ?
						Infragistics.Win.UltraWinGrid.ColumnStyle.TriStateCheckBox :
						Infragistics.Win.UltraWinGrid.ColumnStyle.CheckBox;
				} else {
					col.Style = Infragistics.Win.UltraWinGrid.ColumnStyle.CheckBox;
				}
			}
			// if no control has been set
			if (col.EditorControl == null) {
				var editorControl = (UltraCheckEditor)GetColumnEdit();
				col.EditorControl = editorControl;
			}
		}
	}
}
