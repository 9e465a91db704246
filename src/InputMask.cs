/*
 * Translates input masks into the editor's mask syntax, and separately into a plain display
 * string. Both converters walk the mask one character at a time with an escape flag. They resolve
 * separator and currency symbols through the given culture, or the translation manager's current
 * culture if none is given. The editor converter also tracks a case mode, set by < and > and
 * cleared by |, and picks the upper, lower or neutral variant of each letter or character
 * placeholder from it. Neither converter supports ConvertBack, so bindings must be one-way.
 */
namespace TorroNix
{
	using MelnoTec.Common;
	using MelnoTec.SME.System.Extensions;
	using DevExpress.Mvvm.Native;
	using System;
	using System.Globalization;
	using System.Linq;
	using System.Text;
	using System.Windows.Data;

	/// <summary>
	/// Converts a CrystalGUI input mask to an exactly reflecting Dev-Express input mask.
	/// </summary>
	public class InputMaskConverter : IValueConverter
	{
		public InputMaskConverter() { }

		public object Convert(object value,
							  Type targetType,
							  object parameter,
							  CultureInfo culture)
		{
			// Null, non-string and empty values yield null; a whitespace-only mask reaches the
			// string overload, which also returns null.
			string mask = value as string;
			if (string.IsNullOrEmpty(mask))
			{
				return null;
			}
			return Convert(mask, null);
		}

		public object ConvertBack(object value,
								  Type targetType,
								  object parameter,
								  CultureInfo culture)
		{
			//Symbols will not be convert back
			return null;
		}

		public string Convert(string mask, CultureInfo culture)
		{
			if (String.IsNullOrWhiteSpace(mask))
			{
				return null;
			}

			//Use current culture if no culture was specified
			CultureInfo cultureHandle = culture != null ? culture : TranslationManager.CurrentCulture;

			//Prepare output
			StringBuilder output = new StringBuilder();

			//Local variables
			bool parseSpecial = false;
			// Three-state case mode: null is neutral, true upper, false lower; it stays in force
			// for later placeholders until changed.
			bool? nextCharsCaps = null;

			//Call "BuildToken" after every new token has been completely extracted from the data.
			// ReSharper disable once InconsistentNaming
			Action<char> BuildToken = c =>
			{
				// Characters that have a meaning in the target syntax are prefixed with its escape
				// so they appear literally.
				if (MaskConstants.DxSpecialChars.Contains(c))
				{
					output.Append(DxMaskConstants.Escape);
				}
				output.Append(c);
			};

			// Culture symbols may be several characters long; each character goes through
			// BuildToken so any target-special ones stay literal.
			Action<string> InsertLocalized = localizedValue =>
			{
				foreach (char t in localizedValue)
				{
					BuildToken(t);
				}
			};

			foreach (char c in mask)
			{
				// Plain characters, and any character right after an escape, are copied through
				// BuildToken, and the escape flag is cleared here.
				if (!MaskConstants.CKSpecialChars.Contains(c) ||
					parseSpecial)
				{
					parseSpecial = false;
					BuildToken(c);
				}
				else
				{
					switch (c)
					{
					//All unknown escapes and escapes will be handled the following way:
					// * The escape can only mean that the next character should not be interpreted.
					// * There are no compatible, unescaped equivalents to these masks (so far).
					// => the next character will be handled as if it weren't escaped at all or converted to Placeholders.
					case '\\':
						// ReSharper disable once RedundantJumpStatement
						parseSpecial = true;
						// The escape itself adds nothing; the next iteration takes the literal
						// branch above.
						break;

					//We don't want to escape our placeholders, so remove all "|"
					case '|':
						// ReSharper disable once RedundantJumpStatement
						nextCharsCaps = null;
						break;

					//Following placeholders are converted to lower case
					case '<':
						nextCharsCaps = false;
						break;

					//Following placeholders are converted to upper case
					case '>':
						nextCharsCaps = true;
						break;

					// Digit placeholders ignore the case mode.
					case '0':
						output.Append(DxMaskConstants.MaskDigit);
						break;

					case '9':
						output.Append(DxMaskConstants.MaskDigitOrSpace);
						break;

					case '#':
						output.Append(DxMaskConstants.MaskDigitOrSign);
						break;

					// Example: ">LL|L" emits the upper-case letter placeholder twice, then the
					// neutral letter placeholder.
					case 'L':
						if (nextCharsCaps == null)
						{
							output.Append(DxMaskConstants.MaskLetter);
						}
						else if (nextCharsCaps.Value == true)
						{
							output.Append(DxMaskConstants.MaskLetterUpperCase);
						}
						else if (nextCharsCaps.Value == false)
						{
							output.Append(DxMaskConstants.MaskLetterLowerCase);
						}
						break;

					case '?':
						if (nextCharsCaps == null)
						{
							output.Append(DxMaskConstants.MaskOptionalLetter);
						}
						else if (nextCharsCaps.Value == true)
						{
							output.Append(DxMaskConstants.MaskOptionalLetterUpperCase);
						}
						else if (nextCharsCaps.Value == false)
						{
							output.Append(DxMaskConstants.MaskOptionalLetterLowerCase);
						}
						break;

					case '&':
						if (nextCharsCaps == null)
						{
							output.Append(DxMaskConstants.MaskCharacter);
						}
						else if (nextCharsCaps.Value == true)
						{
							output.Append(DxMaskConstants.MaskCharacterUpperCase);
						}
						else if (nextCharsCaps.Value == false)
						{
							output.Append(DxMaskConstants.MaskCharacterLowerCase);
						}
						break;

					case 'C':
						if (nextCharsCaps == null)
						{
							output.Append(DxMaskConstants.MaskOptionalCharacter);
						}
						else if (nextCharsCaps.Value == true)
						{
							output.Append(DxMaskConstants.MaskOptionalCharacterUpperCase);
						}
						else if (nextCharsCaps.Value == false)
						{
							output.Append(DxMaskConstants.MaskOptionalCharacterLowerCase);
						}
						break;

					case 'A':
						if (nextCharsCaps == null)
						{
							output.Append(DxMaskConstants.MaskLetterOrDigit);
						}
						else if (nextCharsCaps.Value == true)
						{
							output.Append(DxMaskConstants.MaskLetterOrDigitUpperCase);
						}
						else if (nextCharsCaps.Value == false)
						{
							output.Append(DxMaskConstants.MaskLetterOrDigitLowerCase);
						}
						break;

					case 'a':
						if (nextCharsCaps == null)
						{
							output.Append(DxMaskConstants.MaskOptionalLetterOrDigit);
						}
						else if (nextCharsCaps.Value == true)
						{
							output.Append(DxMaskConstants.MaskOptionalLetterOrDigitUpperCase);
						}
						else if (nextCharsCaps.Value == false)
						{
							output.Append(DxMaskConstants.MaskOptionalLetterOrDigitLowerCase);
						}
						break;

					// With a culture whose decimal separator is a comma, '.' in the mask emits
					// that comma, escaped if the comma is special in the target syntax.
					case '.':
						InsertLocalized(MaskConstants.LocalizedDecimalSeparator(cultureHandle));
						break;

					case ',':
						InsertLocalized(MaskConstants.LocalizedDigitGroupSeparator(cultureHandle));
						break;

					case ':':
						InsertLocalized(MaskConstants.LocalizedTimeSeparator(cultureHandle));
						break;

					case '/':
						InsertLocalized(MaskConstants.LocalizedDateSeparator(cultureHandle));
						break;

					case '$':
						InsertLocalized(MaskConstants.LocalizedCurrencySign(cultureHandle));
						break;

					// Special characters without a mapping are copied as literals.
					default:
						BuildToken(c);
						break;
					}
				}
			}
			return output.ToString();
		}
	}
	/// <summary>
	/// Converts a CrystalGUI input mask to an exactly reflecting Dev-Express input mask without any input masks or special features.
	/// </summary>
	public class InputMaskDisplayConverter : IValueConverter
	{
		public InputMaskDisplayConverter() { }

		public object Convert(object value,
							  Type targetType,
							  object parameter,
							  CultureInfo culture)
		{
			string mask = value as string;
			if (string.IsNullOrEmpty(mask))
			{
				return null;
			}
			return Convert(mask, null);
		}

		public object ConvertBack(object value,
								  Type targetType,
								  object parameter,
								  CultureInfo culture)
		{
			//Symbols will not be convert back
			return null;
		}

		/// <summary>
		/// Only null or empty is rejected here, so unlike the editor converter a whitespace-only
		/// mask is processed.
		/// </summary>
		public string Convert(string mask, CultureInfo culture)
		{
			if (String.IsNullOrEmpty(mask))
			{
				return null;
			}

			//Use current culture if no culture was specified
			CultureInfo cultureHandle = culture != null ? culture : TranslationManager.CurrentCulture;

			//Local variables
			bool parseSpecial = false;

			//Prepare output
			// We need to add a latin-1 readable char to the output, instead of using XmlConvert.EncodeLocalName, which would result in _x0031_ instead of 1.
			StringBuilder output = new StringBuilder();
			// Each input position becomes the placeholder character and separators become their
			// localized text; special characters that match no branch below add nothing to the
			// output.
			foreach (char c in mask)
			{
				if (parseSpecial)
				{
					parseSpecial = false;
					output.Append(c);
				}
				else if (c == MaskConstants.Escape)
				{
					// The escape itself is not output; the next character is copied verbatim, even
					// if it is special.
					parseSpecial = true;
				}
				else if (!MaskConstants.CKSpecialChars.Contains(c))
				{
					output.Append(c);
				}
				else if (MaskConstants.AcceptsInput(c))
				{
					output.Append(MaskConstants.Placeholder);
				}
				else if (c == MaskConstants.MaskDecimalSeparator)
				{
					output.Append(MaskConstants.LocalizedDecimalSeparator(cultureHandle));
				}
				else if (c == MaskConstants.MaskDigitGroupSeparator)
				{
					output.Append(MaskConstants.LocalizedDigitGroupSeparator(cultureHandle));
				}
				else if (c == MaskConstants.MaskDateSeparator)
				{
					output.Append(MaskConstants.LocalizedDateSeparator(cultureHandle));
				}
				else if (c == MaskConstants.MaskTimeSeparator)
				{
					output.Append(MaskConstants.LocalizedTimeSeparator(cultureHandle));
				}
				else if (c == MaskConstants.MaskCurrencySign)
				{
					output.Append(MaskConstants.LocalizedCurrencySign(cultureHandle));
				}
			}
			return output.ToString();
		}
	}
}
