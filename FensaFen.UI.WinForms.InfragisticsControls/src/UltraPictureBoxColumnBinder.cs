/*
 * Configures a grid column of images, either Image objects or raw byte arrays, to show them
 * through an UltraPictureBox editor with the Image column style. Such data scores VeryHigh and any
 * other type scores None.
 */
namespace FensaFen.UI.WinForms.InfragisticsControls {
using System;
using System.Drawing;
using System.Windows.Forms;

using FensaFen.UI;

using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinGrid;

	public class UltraPictureBoxColumnBinder : UltraGridColumnBinder {
		override public Type ControlType { get { return typeof(UltraPictureBox); } }

		protected override double GetBaseFitness(IDataConverter pConverter) {
            // The comparison is by exact type, so a converter typed as a subclass such as Bitmap
            // scores None.
            if ((pConverter.DataType == typeof(Image)) ||
                (pConverter.DataType == typeof(byte[]))) {
					return UIFitness.VeryHigh;
			}
			return UIFitness.None;
		}
		public override object GetColumnEdit() {
			return new UltraPictureBox();
		}
		public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor) {
			base.BindColumn(pBindingDescriptor);
			// call the base before setting these properties
			var col = pBindingDescriptor.Column;
			// Style and editor are filled in only when missing; a style other than Default and an
			// editor control supplied earlier are both kept.
			if (col.Style == Infragistics.Win.UltraWinGrid.ColumnStyle.Default) {
				col.Style = Infragistics.Win.UltraWinGrid.ColumnStyle.Image;
			}
			// if no control has been set
			if (col.EditorControl == null) {
				var editorControl = (UltraPictureBox)GetColumnEdit();
				col.EditorControl = editorControl;
			}
		}
	}
}
