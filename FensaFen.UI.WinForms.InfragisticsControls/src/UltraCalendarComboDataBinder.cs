/*
 * Binds a standalone UltraCalendarCombo to date values, using the standard date-picker fitness
 * lowered by one.
 */
namespace FensaFen.UI.WinForms.InfragisticsControls {
using System;
using System.Windows.Forms;

using FensaFen.UI;

using Infragistics.Win;
using Infragistics.Win.UltraWinSchedule;

	public class UltraCalendarComboDataBinder : UltraControlDataBinder {
		override public Type ControlType { get { return typeof(UltraCalendarCombo); } }

		/// <summary>
		/// Subtracting 1 means a binder that returns the unadjusted standard date-picker score for
		/// the same converter scores one higher than this one.
		/// </summary>
		protected override double GetBaseFitness(IDataConverter pConverter) {
			return GetStandardDatePickerFitness(pConverter) - 1;
		}
		protected override void SetControlEditability(Control pControl, Editability pEditability) {
			base.SetControlEditability(pControl, pEditability);
			// no other editability settings available
		}
	}
}
