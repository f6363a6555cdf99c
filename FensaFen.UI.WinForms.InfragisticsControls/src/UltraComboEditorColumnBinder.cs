/*
 * Configures a grid column to pick values from a drop-down UltraComboEditor, using the standard
 * combo-box fitness unchanged.
 */
namespace FensaFen.UI.WinForms.InfragisticsControls {
using System;
using System.Windows.Forms;

using FensaFen.UI;

using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinGrid;

	public class UltraComboEditorColumnBinder : UltraGridColumnBinder {
		override public Type ControlType { get { return typeof(UltraComboEditor); } }

		protected override double GetBaseFitness(IDataConverter pConverter) {
			return GetStandardComboBoxFitness(pConverter);
		}
		public override object GetColumnEdit() {
			return new UltraComboEditor();
		}
		public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor) {
			base.BindColumn(pBindingDescriptor);
			// call the base before setting these properties
			var col = pBindingDescriptor.Column;
			// Only a Default style is replaced, with DropDownList.
			if (col.Style == Infragistics.Win.UltraWinGrid.ColumnStyle.Default) {
				col.Style = Infragistics.Win.UltraWinGrid.ColumnStyle.DropDownList;
			}
			// if no control has been set
			if (col.EditorControl == null) {
				// The editor's DropDownStyle is set to DropDown only on an editor created here; an
				// editor the caller supplied earlier keeps its own setting.
				var editorControl = (UltraComboEditor)GetColumnEdit();
				editorControl.DropDownStyle = Infragistics.Win.DropDownStyle.DropDown;
				col.EditorControl = editorControl;
			}
		}
	}
}
