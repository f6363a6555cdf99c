/*
 * Binds a standalone UltraCalculatorDropDown to numeric data, scoring ModeratelyHigh for a
 * NumericConverter and None for anything else. It maps editability onto the control's ReadOnly and
 * Enabled flags.
 */
namespace FensaFen.UI.WinForms.InfragisticsControls {
using System;
using System.ComponentModel;
using System.Windows.Forms;

using FensaFen.UI;
using FensaFen.UI.WinForms;

using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinEditors.UltraWinCalc;

	public class UltraCalculatorDropDownDataBinder : UltraControlDataBinder {

		override public Type ControlType { get { return typeof(UltraCalculatorDropDown); } }

		protected override double GetBaseFitness(IDataConverter pConverter) {
			if (pConverter is NumericConverter) {
				return UIFitness.ModeratelyHigh;
			}
			return UIFitness.None;
		}

        /// <summary>
        /// The cast throws InvalidCastException if pControl is not an UltraCalculatorDropDown.
        /// </summary>
        public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
			base.InitializeControl(pControl, pDescriptor);
			var control = (UltraCalculatorDropDown)pControl;

		}
		/// <summary>
		/// ReadOnly keeps the control enabled but blocks edits. Disabled clears Enabled and leaves
		/// ReadOnly false. Optional and Required leave the control enabled and editable.
		/// </summary>
		protected override void SetControlEditability(Control pControl, Editability pEditability) {
			base.SetControlEditability(pControl, pEditability);
			var control = (UltraCalculatorDropDown)pControl;
			control.ReadOnly = (pEditability == Editability.ReadOnly);
			control.Enabled = (pEditability != Editability.Disabled);
		}
	}
}
