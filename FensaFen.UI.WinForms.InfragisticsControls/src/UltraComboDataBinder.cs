/*
 * Binds a standalone UltraCombo drop-down to a ListConverter's list, showing only the
 * display-member column while storing the value member. Its fitness is one below the standard
 * combo-box score. Editability maps onto Enabled and ReadOnly, and onto AllowNull for Required.
 */
namespace FensaFen.UI.WinForms.InfragisticsControls {
using System;
using System.ComponentModel;
using System.Windows.Forms;

using FensaFen.UI;
using FensaFen.UI.WinForms;

using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;

	public class UltraComboDataBinder : UltraControlDataBinder {
		override public Type ControlType { get { return typeof(UltraCombo); } }

		protected override double GetBaseFitness(IDataConverter pConverter) {
			return GetStandardComboBoxFitness(pConverter) - 1;
		}
		protected override void SetControlEditability(Control pControl, Editability pEditability) {
			base.SetControlEditability(pControl, pEditability);
			var control = (UltraCombo)pControl;
			control.Enabled = pEditability != Editability.Disabled;
			control.ReadOnly = pEditability == Editability.ReadOnly;
			// Only Required touches AllowNull; every other level leaves whatever value AllowNull
			// already holds.
			if (pEditability == Editability.Required) {
				control.AllowNull = Infragistics.Win.DefaultableBoolean.False;
			}
		}
		public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
			base.InitializeControl(pControl, pDescriptor);
			var control = (UltraCombo)pControl;
			var conv = pDescriptor.DataConverter as ListConverter;
			// Without a ListConverter the control stays unbound and only the base initialization
			// applies.
			if (conv == null) { return; }
			control.DropDownStyle = UltraComboStyle.DropDown;
			control.DisplayMember = conv.DisplayMember;
			control.ValueMember = conv.ValueMember;
			// A MaxBandDepth of 1 keeps the drop-down grid to the top-level band, so child
			// relations of list items are not shown as nested bands.
			control.DisplayLayout.MaxBandDepth = 1;

			var dataSource = conv.List;

			// For a BindingSource, the converter's ListSource is bound after its underlying List
			// is refreshed through UpdateAdaptiveList. Otherwise the raw list is refreshed and
			// bound with a null data member.
			if (dataSource is BindingSource) {
				var listSource = conv.ListSource;
				UltraFns.UpdateAdaptiveList(listSource.List, conv);
				control.SetDataBinding(listSource, "");
			} else {
				UltraFns.UpdateAdaptiveList(dataSource, conv);
				control.SetDataBinding(dataSource, null);
			}

			// Every column except the display member is hidden, so the drop-down shows one column
			// headed Select. The value member can still be read from its hidden column.
			foreach (UltraGridColumn col in control.DisplayLayout.Bands[0].Columns) {
				if (col.Key != conv.DisplayMember) {
					col.Hidden = true;
				} else {
					col.Header.Caption = "Select";
				}
			}
		}
	}
}
