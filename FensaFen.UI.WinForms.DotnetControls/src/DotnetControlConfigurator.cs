/*
 * Adjusts the base control configurator for standard WinForms controls. It refuses link labels and
 * checked list boxes, aligns labels middle-left, and gives date pickers the short format. It also
 * counts ListControl descendants and DataGridViewComboBoxColumn as list controls.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.DotnetControls {
    public class DotnetControlConfigurator : BaseControlConfigurator {

        public override Type PreferredLabelType {
            get { return base.PreferredLabelType; }
        }

        public override bool CanConfigureControl(Type pControlType) {
            if (base.CanConfigureControl(pControlType)) {
                // Subclasses are rejected too, since IsAssignableFrom also matches derived types.
                if (typeof(LinkLabel).IsAssignableFrom(pControlType)) return false;
                if (typeof(CheckedListBox).IsAssignableFrom(pControlType)) return false;
                return true;
            } else
                return false;
        }

        public override void ConfigureControl(Control pControl, Type pDataType) {
            base.ConfigureControl(pControl, pDataType);

            if (pControl is Label) ((Label)pControl).TextAlign = ContentAlignment.MiddleLeft;
            if (pControl is DateTimePicker) ((DateTimePicker)pControl).Format = DateTimePickerFormat.Short;
        }

        /// <summary>
        /// These checks run before the base check, so either type counts as a list control whatever
        /// the base would answer.
        /// </summary>
        public override bool IsListControlType(Type pControlType) {
            if (typeof(ListControl).IsAssignableFrom(pControlType)) return true;
            if (typeof(DataGridViewComboBoxColumn).IsAssignableFrom(pControlType)) return true;
            return base.IsListControlType(pControlType);
        }

        public override System.Collections.IList GetAssemblyReferenceNames(Type pControlType) {
            return base.GetAssemblyReferenceNames(pControlType);
        }

        /// <summary>
        /// Alignment is set before the base runs, so base label settings win if they also touch
        /// TextAlign.
        /// </summary>
        public override void ConfigureLabel(Control pLabel) {
            if (pLabel is Label) ((Label)pLabel).TextAlign = ContentAlignment.MiddleLeft;
            base.ConfigureLabel(pLabel);
        }
    }
}
