namespace FensaFen.UI.WinForms.InfragisticsControls {
using System;
using System.Windows.Forms;

using FensaFen.UI;
using FensaFen.UI.WinForms;

using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;

	/// <summary>
	/// A class that associates a boolean condition in the data store with a Checkbox, Radio Button or Toggle Button in the UI. These controls represent three different UI styles that are otherwise semantically identical.
	/// </summary>
	public class UltraCheckEditorDataBinder : UltraControlDataBinder {
		/// <summary>
		/// Binds an UltraCheckEditor's CheckState property to boolean data.
		/// </summary>
		override public Type ControlType { get { return typeof(UltraCheckEditor); } }
		override public String BindingPropertyName { get { return "CheckState"; } }

		protected override double GetBaseFitness(IDataConverter pConverter) {
			return GetStandardCheckBoxFitness(pConverter);
		}
		public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
			base.InitializeControl(pControl, pDescriptor);
			InitializeThreeState(pControl, pDescriptor);
		}
		private static void InitializeThreeState(Control pControl, ViewDescriptor pDescriptor) {
			var control = (UltraCheckEditor)pControl;
			var vUserConv = pDescriptor.UserSpecifiedConverter;
			var vConv = pDescriptor.DataConverter;
			// Without a user converter, ThreeState keeps the control's current setting.
			if (vUserConv != null) {
				if (vConv is ThreeStateBooleanConverter) {
					var conv = (ThreeStateBooleanConverter)vConv;
					// WriteOnce forces two states; otherwise the converter's ThreeState flag is
					// copied.
					control.ThreeState = conv.Editability == Editability.ReadOnly ? false : conv.ThreeState ? true : false;
				} else {
					control.ThreeState = false;
				}
			}
		}
	}
}
