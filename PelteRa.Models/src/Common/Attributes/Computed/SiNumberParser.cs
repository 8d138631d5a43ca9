using System;
using System.Globalization;

namespace PelteRa.Models.Common.Attributes.Computed {
	/// <summary>
	/// Parser for strings like "0.532nm" as decimal numbers with an optional
	/// SI prefix and unit. Only the prefix is evaluated; the rest of the unit
	/// is ignored and not validated. Input is case-sensitive, with a point as
	/// decimal separator.
	/// </summary>
	public static class SiNumberParser {
		// \u00B5 = micro sign U+00B5, \u03BC = Greek small letter mu U+03BC
		private const char MICRO_SIGN = '\u00B5';
		/// <summary>
		/// Both the micro sign and the Greek mu are accepted as the micro prefix, since either may
		/// be typed.
		/// </summary>
		private const char GREEK_SMALL_LETTER_MU = '\u03BC';

		/// <summary>
		/// Parses the given text to a number.
		/// </summary>
		/// <param name="text">The string to parse.</param>
		/// <param name="value">The number or zero on error.</param>
		public static bool TryParse(string text, out double value) {
			value = 0.0;

			if (string.IsNullOrWhiteSpace(text)) {
				return false;
			}

			// Only surrounding whitespace is dropped; whitespace between the sign and the digits
			// makes the parse fail.
			var input = text.Trim();
			var length = input.Length;
			var index = 0;

			// sign

			if (index < length && (input[index] == '+' || input[index] == '-')) {
				index++;
			}

			// mantissa: DIGIT* "." DIGIT*, at least one digit required

			int numberStart = index;
			while (index < length && char.IsAsciiDigit(input[index])) {
				index++;
			}

			if (index < length && input[index] == '.') {
				index++;
				while (index < length && char.IsAsciiDigit(input[index])) {
					index++;
				}
			}

			// Rejects a bare "." or sign such as "-."; ".5" and "5." are accepted.
			if (!HasDigit(input, numberStart, index)) {
				return false;
			}

			// the mantissa itself is always a valid, optionally signed decimal number

			if (!double.TryParse(input.AsSpan(0, index), NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) {
				return false;
			}

			// prefix and unit, e.g. "27c" or "27.57 µgram/h"; the unit is ignored, only the prefix counts

			value = number * PrefixFactor(input.Substring(index).TrimStart());

			return true;
		}

		private static bool HasDigit(string input, int start, int end) {
			for (int i = start; i < end; i++) {
				if (char.IsAsciiDigit(input[i])) {
					return true;
				}
			}
			return false;
		}

		private static double PrefixFactor(string remainder) {
			if (remainder.Length == 0) {
				return 1.0;
			}

			// "da" (deca) must be checked before the single-letter 'd' (deci): "3dam" is 30, "3dm"
			// is 0.3.
			if (remainder.StartsWith("da", StringComparison.Ordinal)) {
				return 1e1;
			}

			switch (remainder[0]) {
				case 'y': return 1e-24;
				case 'z': return 1e-21;
				case 'a': return 1e-18;
				case 'f': return 1e-15;
				case 'p': return 1e-12;
				case 'n': return 1e-9;
				case 'u':
				case MICRO_SIGN:
				case GREEK_SMALL_LETTER_MU:
					return 1e-6;
				case 'm': return 1e-3;
				case 'c': return 1e-2;
				case 'd': return 1e-1;
				case 'h': return 1e+2;
				case 'k': return 1e+3;
				case 'M': return 1e+6;
				case 'G': return 1e+9;
				case 'T': return 1e+12;
				case 'P': return 1e+15;
				case 'E': return 1e+18;
				case 'Z': return 1e+21;
				case 'Y': return 1e+24;
				// Any other first letter counts as a unit with no prefix: "5V" is 5. Note "5m" is
				// 0.005, never metres.
				default: return 1.0; // no prefix, only a unit
			}
		}
	}
}
