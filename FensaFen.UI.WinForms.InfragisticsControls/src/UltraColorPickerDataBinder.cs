/*
 * Binds a standalone UltraColorPicker's Color property to Color data, scoring High for that type
 * and None otherwise. Editability is turned into the picker's Enabled and ReadOnly flags.
 */
namespace FensaFen.UI.WinForms.InfragisticsControls {
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using FensaFen.UI;
using FensaFen.UI.WinForms;

using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;

	/// <summary>
	/// Binder class for the Infragistics UltraColorPicker editor
	/// </summary>
	public class UltraColorPickerDataBinder : UltraControlDataBinder {
		override public Type ControlType { get { return typeof(UltraColorPicker); } }
		override public String BindingPropertyName { get { return "Color"; } }

		protected override double GetBaseFitness(IDataConverter pConverter) {
			if (pConverter.DataType != typeof(Color)) {
				return UIFitness.None;
			}
			return UIFitness.High;
		}
		/// <summary>
		/// Disabled gives Enabled false with ReadOnly false. ReadOnly gives Enabled true with
		/// ReadOnly true. Optional and Required leave the picker enabled and editable.
		/// </summary>
		protected override void SetControlEditability(Control pControl, Editability pEditability) {
			base.SetControlEditability(pControl, pEditability);
			var control = (UltraColorPicker)pControl;
			control.Enabled = pEditability != Editability.Disabled;
			control.ReadOnly = pEditability == Editability.ReadOnly;
		}
	}
}
