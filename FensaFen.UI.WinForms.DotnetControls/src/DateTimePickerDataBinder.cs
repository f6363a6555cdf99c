/*
 * Binds a DateTimePicker's Value to DateTime data, using the picker's check box to stand for a
 * null value. Reading the control, parsing and formatting all translate between an unchecked
 * picker and null. InitializeControl sets the display format from the DateConverter and shows the
 * check box only for optional values.
 */
using System.Windows.Forms;
using FensaFen.UI;
using System;

//Because the DateTimePicker control implements its own internal 
//Nullable behavior, rather than follow  the OuterValue concept
//as we've implemented on XceedNullableDateTimePicker, we've implemented
//a control Databinder and a DataGridViewColumnBinder that 
//live "outside" of the core architecture in this assembly.

namespace FensaFen.UI.WinForms.DotnetControls {
    public class DateTimePickerDataBinder : ControlDataBinder {
        public override Type ControlType {
            get { return typeof(DateTimePicker); }
        }

        public override string BindingPropertyName {
            get {return "Value";}
        }

        protected override object GetControlValue(Control pControl) {
            DateTimePicker picker = (DateTimePicker)pControl;
            // An unchecked picker reads as null, whatever date it displays.
            if (picker.Checked) {
                return picker.Value;
            } else {
                return null;
            }
        }

        /// <summary>
        /// Claims high fitness only for converters whose data type is exactly DateTime; a nullable
        /// DateTime type compares unequal and gets None.
        /// </summary>
        protected override double GetBaseFitness(IDataConverter pConverter) {
            if (pConverter.DataType != typeof(DateTime)) {
                return UIFitness.None;
            }
            return UIFitness.High;
        }

        protected override void ParseHandler(object pSender, ConvertEventArgs pArgs) {
            Binding binding = pSender as Binding;
            if (binding != null) {
                DateTimePicker picker = binding.Control as DateTimePicker;
                // The parsed value becomes null before the base handler runs, so an unchecked
                // picker writes null back to the source.
                if (picker != null && !picker.Checked) {
                    pArgs.Value = null;
                }
            }
            base.ParseHandler(pSender, pArgs);
        }

        protected override void FormatHandler(object pSender, ConvertEventArgs pArgs) {
            Binding binding = pSender as Binding;
            if (binding != null) {
                DateTimePicker picker = binding.Control as DateTimePicker;
                if (picker != null) {
                    // The picker cannot display null. So for a null source value it keeps its
                    // current date and is unchecked; any non-null value checks it again.
                    if (pArgs.Value == null) {
                        pArgs.Value = picker.Value;
                        picker.Checked = false;
                    } else {
                        picker.Checked = true;
                    }
                }
            }

            base.FormatHandler(pSender, pArgs);
        }

        public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
            base.InitializeControl(pControl, pDescriptor);

            DateConverter converter = pDescriptor.DataConverter as DateConverter;
            DateTimePicker picker = (DateTimePicker)pControl;

            // Without a DateConverter, the format and check box are left as they were.
            if (converter != null) {
                // d and D are the standard short and long date patterns and map to the picker's
                // built-in formats. Any other string is used as a custom format.
                if (converter.FormatString == "d") {
                    picker.Format = DateTimePickerFormat.Short;
                } else if (converter.FormatString == "D") {
                    picker.Format = DateTimePickerFormat.Long;
                } else {
                    picker.Format = DateTimePickerFormat.Custom;
                    picker.CustomFormat = converter.FormatString;
                }

                // Set up nullability
                picker.ShowCheckBox = converter.Editability == Editability.Optional;
            }
        }
    }
}
