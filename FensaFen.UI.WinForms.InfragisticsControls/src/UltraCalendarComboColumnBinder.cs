/*
 * Sets up a grid column to edit dates through a drop-down UltraCalendarCombo and copies the date
 * format from a DateConverter onto the column. GetBaseFitness returns None for every converter, so
 * the data type never raises this binder's score.
 */
namespace FensaFen.UI.WinForms.InfragisticsControls {
using System;
using System.Windows.Forms;

using FensaFen.UI;

using Infragistics.Win;
using Infragistics.Win.UltraWinSchedule;
using Infragistics.Win.UltraWinGrid;

	public class UltraCalendarComboColumnBinder : UltraGridColumnBinder {
		override public Type ControlType { get { return typeof(UltraCalendarCombo); } }

		protected override double GetBaseFitness(IDataConverter pConverter) {
			return UIFitness.None;
		}
		public override object GetColumnEdit() {
			return new UltraCalendarCombo();
		}
		public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor) {
			base.BindColumn(pBindingDescriptor);
			// call the base before setting these properties
			var col = pBindingDescriptor.Column;
			var view = pBindingDescriptor.ViewDescriptor;
			// Only a Default style is replaced, so a style set before binding survives.
			if (col.Style == Infragistics.Win.UltraWinGrid.ColumnStyle.Default) {
				col.Style = Infragistics.Win.UltraWinGrid.ColumnStyle.DropDownCalendar;
			}
			// if no control has been set
			if (col.EditorControl == null) {
				// A new editor is created only when the column has none, so an editor control
				// supplied by the caller stays in place.
				var editorControl = (UltraCalendarCombo)GetColumnEdit();
				col.EditorControl = editorControl;
			}
			// With any other converter, including none, the column's Format is left as it was.
			if (view.DataConverter is DateConverter) {
				var converter = (DateConverter)view.DataConverter;
				col.Format = converter.FormatString;
			}
		}
	}
}
