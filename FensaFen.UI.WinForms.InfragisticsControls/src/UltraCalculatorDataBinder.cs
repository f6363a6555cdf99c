/*
 * Binds a standalone UltraCalculator's Text property to a value. Only a NumericConverter scores
 * above None, at Moderate.
 */
namespace FensaFen.UI.WinForms.InfragisticsControls {
using System;
using System.Windows.Forms;

using FensaFen.UI;
using FensaFen.UI.WinForms;

using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinEditors.UltraWinCalc;

	public class UltraCalculatorDataBinder : UltraControlDataBinder {
		override public Type ControlType { get { return typeof(UltraCalculator); } }
		override public String BindingPropertyName { get { return "Text"; } }

		/// <summary>
		/// A converter that is not a NumericConverter scores None, and so does a null one, because
		/// the is test is false for null.
		/// </summary>
		protected override double GetBaseFitness(IDataConverter pConverter) {
			if (pConverter is NumericConverter) {
				return UIFitness.Moderate;
			}
			return UIFitness.None;
		}

        /// <summary>
        /// Only the base initialization takes effect here. The cast throws InvalidCastException if
        /// the control is not an UltraCalculator.
        /// </summary>
        public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
			base.InitializeControl(pControl, pDescriptor);
			var control = (UltraCalculator)pControl;
		}
	}
}
