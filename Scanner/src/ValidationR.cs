/*
 * Checks a WPF binding group's first item, a Const, failing it when Position equals 1 or exceeds
 * 15, and passing it otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Scanner {
	public class ValidationR : ValidationRule {
		public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo) {

			// Only item 0 is checked; a non-BindingGroup value or non-Const item leaves null here,
			// so the next line throws.
			var item = ((value as BindingGroup).Items)[0] as Const;
			if (item.Position == 1) return new ValidationResult(false, "Start Date must be earlier than End Date.");
			// The check is strict, so 15 passes and 16 fails.
			if (item.Position > 15)
				return new ValidationResult(false, "Too high.");
			return ValidationResult.ValidResult;
		}
	}
}
