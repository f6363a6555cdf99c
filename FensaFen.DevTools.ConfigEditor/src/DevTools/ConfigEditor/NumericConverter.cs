/*
 * Turns numeric values into text for display and parses text back to double. A matching validation
 * rule flags empty or unparsable input.
 */
using System;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows;
using System.Globalization;

namespace FensaFen.DevTools.ConfigEditor {
    public class NumericConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            var val = value as string;
            double num;
            // Parsing uses the current culture, not the culture argument, and empty or bad text
            // becomes 0.0. EditItem.Value then converts the double to the property's type, so
            // "4.7" stored into an int becomes 5.
            if (!string.IsNullOrEmpty(val) && Double.TryParse(val, out num))
                return num;
            return 0.0;
        }
    }

    public class NumericValidationRule : ValidationRule {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            var val = value as string;
            double num;
            if (string.IsNullOrEmpty(val) || !Double.TryParse(val, out num)) {
                return new ValidationResult(false, "Value must be a valid number");
            }
            return new ValidationResult(true, null);
        }
    }


}
