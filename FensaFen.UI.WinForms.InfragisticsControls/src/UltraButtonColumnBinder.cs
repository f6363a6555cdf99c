/*
 * Turns a grid column into a push button in every cell, with centred text. GetBaseFitness ignores
 * its converter and always returns UIFitness.Minimum, so the data type never raises this binder's
 * score.
 */
namespace FensaFen.UI.WinForms.InfragisticsControls {
using System;
using System.Windows.Forms;

using FensaFen.UI;

using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinGrid;
using Infragistics.Win.Misc;

	public class UltraButtonColumnBinder : UltraGridColumnBinder {
		override public Type ControlType { get { return typeof(UltraButton); } }

		protected override double GetBaseFitness(IDataConverter pConverter) {
			return UIFitness.Minimum;
		}
		public override object GetColumnEdit() {
			return new UltraButton();
		}
		public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor) {
			base.BindColumn(pBindingDescriptor);
			// call the base before setting these properties
			var col = pBindingDescriptor.Column;
			// The style is replaced only while it is still Default, so a style chosen before
			// binding is kept. The button display style and the centring are applied whatever the
			// style.
			if (col.Style == Infragistics.Win.UltraWinGrid.ColumnStyle.Default) {
				col.Style = Infragistics.Win.UltraWinGrid.ColumnStyle.Button;
			}
			// Always draws the button in every cell, not only in the active or edited cell.
			col.ButtonDisplayStyle = Infragistics.Win.UltraWinGrid.ButtonDisplayStyle.Always;
			col.CellAppearance.TextHAlign = Infragistics.Win.HAlign.Center;
		}
	}
}
