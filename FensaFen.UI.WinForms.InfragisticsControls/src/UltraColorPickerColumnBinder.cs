/*
 * Configures a grid column of System.Drawing.Color values to use an UltraColorPicker editor with
 * the Color column style. Color data scores High and every other data type scores None.
 */
namespace FensaFen.UI.WinForms.InfragisticsControls {
using System;
using System.Drawing;
using System.Windows.Forms;

using FensaFen.UI;

using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinGrid;

	public class UltraColorPickerColumnBinder : UltraGridColumnBinder {
		override public Type ControlType { get { return typeof(UltraColorPicker); } }

		protected override double GetBaseFitness(IDataConverter pConverter) {
			// The type must match exactly; any converter whose DataType is not Color is rejected.
			if (pConverter.DataType != typeof(Color)) {
				return UIFitness.None;
			}
			return UIFitness.High;
		}
		public override object GetColumnEdit() {
			return new UltraColorPicker();
		}
		public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor) {
			base.BindColumn(pBindingDescriptor);
			// call the base before setting these properties
			var col = pBindingDescriptor.Column;
			// The style is set only while it is still Default, and an editor is created only when
			// the column has none. Explicit settings made before binding are therefore kept.
			if (col.Style == Infragistics.Win.UltraWinGrid.ColumnStyle.Default) {
				col.Style = Infragistics.Win.UltraWinGrid.ColumnStyle.Color;
			}
			// if no control has been set
			if (col.EditorControl == null) {
				var editorControl = (UltraColorPicker)GetColumnEdit();
				col.EditorControl = editorControl;
			}
		}
	}
}
