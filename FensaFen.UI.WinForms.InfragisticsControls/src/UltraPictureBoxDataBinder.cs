/*
 * Binds a standalone UltraPictureBox's Image property to Image or byte-array data, scoring
 * VeryHigh for those types and None for any other.
 */
namespace FensaFen.UI.WinForms.InfragisticsControls {
using System;
using System.Drawing;
using System.Windows.Forms;

using FensaFen.UI;
using FensaFen.UI.WinForms;

using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;

	public class UltraPictureBoxDataBinder : UltraControlDataBinder {

		override public Type ControlType { get {return typeof(UltraPictureBox); } }
		override public String BindingPropertyName { get { return "Image"; } }

		protected override double GetBaseFitness(IDataConverter pConverter) {
			// The types must match exactly, so a converter whose DataType is Bitmap rather than
			// Image scores None.
			if ((pConverter.DataType == typeof(Image)) ||
                (pConverter.DataType == typeof(byte[]))) {
					return UIFitness.VeryHigh;
			}
			return UIFitness.None;
		}

        /// <summary>
        /// Only the base initialization takes effect here. The cast throws InvalidCastException for
        /// any control that is not an UltraPictureBox.
        /// </summary>
        public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
			base.InitializeControl(pControl, pDescriptor);
			var control = (UltraPictureBox)pControl;
		}
		/// <summary>
		/// There is no read-only mode here, so ReadOnly also disables the control; only Optional
		/// and Required leave it enabled.
		/// </summary>
		protected override void SetControlEditability(Control pControl, Editability pEditability) {
			base.SetControlEditability(pControl, pEditability);
			((UltraPictureBox)pControl).Enabled = (pEditability == Editability.Optional) || (pEditability == Editability.Required);
		}
	}
}
