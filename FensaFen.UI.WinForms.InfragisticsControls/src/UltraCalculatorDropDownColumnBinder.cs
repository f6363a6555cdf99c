namespace FensaFen.UI.WinForms.InfragisticsControls {
using System;
using System.Windows.Forms;

using FensaFen.UI;

using Infragistics.Win;
using Infragistics.Win.UltraWinEditors.UltraWinCalc;
using Infragistics.Win.UltraWinGrid;

	/// <summary>
	/// Column binder that uses an UltraCalculatorDropDown for numeric columns that are not
	/// ReadWrite.
	/// </summary>
	public class UltraCalculatorDropDownColumnBinder : UltraGridColumnBinder {
		override public Type ControlType { get { return typeof(UltraCalculatorDropDown); } }

		protected override double GetBaseFitness(IDataConverter pConverter) {
			// Int16 columns always score 0, whatever their editability.
			if (pConverter.DataType == typeof(Int16)) {
				// number of values should never be > 32K for this control
				return UIFitness.None;
			}
			// ReadOnly columns score 0 even when numeric, so only other editability levels can
			// select this binder.
			if (pConverter.Editability == Editability.ReadOnly) {
				return UIFitness.None;
			}
            if (pConverter is NumericConverter) {
				return UIFitness.ModeratelyHigh;
			}
			return UIFitness.None;
		}
		public override object GetColumnEdit() {
			return new UltraCalculatorDropDown();
		}
		public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor) {
			base.BindColumn(pBindingDescriptor);
			// call the base before setting these properties
			var col = pBindingDescriptor.Column;
			// A style already set on the column is kept; only the default becomes DropDown.
			if (col.Style == Infragistics.Win.UltraWinGrid.ColumnStyle.Default) {
				col.Style = Infragistics.Win.UltraWinGrid.ColumnStyle.DropDown;
			}
			// if no control has been set
			if (col.EditorControl == null) {
				var editorControl = (UltraCalculatorDropDown)GetColumnEdit();
				col.EditorControl = editorControl;
			}
		}
	}
}
