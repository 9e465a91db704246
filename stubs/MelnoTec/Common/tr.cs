// Stand-in for MelnoTec.Common.tr (maker's gettext-style translation front end): translates through tr.Instance (ITranslation) and applies format arguments.
using System;
using System.Globalization;
using TorroNix;

namespace MelnoTec.Common
{
	/// <summary>Singular and plural source text of a plural message id.</summary>
	public sealed class PluralText
	{
		public PluralText(string singular, string plural) { Singular = singular; Plural = plural; }
		public string Singular { get; }
		public string Plural { get; }
	}

	public static class tr
	{
		private static ITranslation s_instance;

		/// <summary>Raised when the current translation changes its language or is replaced.</summary>
		public static event EventHandler LanguageChanged;

		public static ITranslation Instance
		{
			get => s_instance;
			set
			{
				if (ReferenceEquals(s_instance, value))
					return;
				if (s_instance != null)
					s_instance.LanguageChanged -= OnLanguageChanged;
				s_instance = value;
				if (value != null)
					value.LanguageChanged += OnLanguageChanged;
			}
		}

		private static void OnLanguageChanged(object sender, EventArgs e) => LanguageChanged?.Invoke(sender, e ?? EventArgs.Empty);

		public static string _(string text, params object[] args) => Format(Lookup(() => s_instance.Translate(text), text), args);

		/// <summary>Text by message number (the library's numbered texts are not available here: the number and the arguments are shown).</summary>
		public static string _(int id, params object[] args) => "#" + id + (args == null || args.Length == 0 ? string.Empty : ": " + string.Join(", ", args));

		public static string C_(string context, string text, params object[] args) => Format(Lookup(() => s_instance.Translate(context, text), text), args);

		/// <summary>Plural text; a second text of the form "singular|plural" makes the first one the context.</summary>
		public static string P_(string text, string pluralText, long n, params object[] args)
		{
			int bar = pluralText?.IndexOf('|') ?? -1;
			if (bar >= 0)
				return P_(text, new PluralText(pluralText.Substring(0, bar), pluralText.Substring(bar + 1)), n, args);
			return Format(Lookup(() => s_instance.TranslatePluralString(text, pluralText, n), n == 1 ? text : pluralText), PluralArgs(n, args));
		}

		public static string P_(string context, PluralText text, long n, params object[] args)
			=> Format(Lookup(() => s_instance.TranslatePluralString(context, text.Singular, text.Plural, n), n == 1 ? text.Singular : text.Plural), PluralArgs(n, args));

		// without arguments the count fills {0}
		private static object[] PluralArgs(long n, object[] args) => args == null || args.Length == 0 ? new object[] { n } : args;

		private static string Lookup(Func<string> translate, string fallback)
		{
			if (s_instance == null || fallback == null)
				return fallback;
			try
			{
				return translate() ?? fallback;
			}
			catch (InvalidOperationException)
			{
				return fallback;
			}
		}

		internal static string Format(string text, object[] args)
		{
			if (text == null || args == null || args.Length == 0)
				return text;
			try
			{
				return string.Format(CultureInfo.CurrentCulture, text, args);
			}
			catch (FormatException)
			{
				return text;
			}
		}

		// message ids used by the program (source texts)
		public const string CN_GUI = "GUI";
		public const string C_Config_AccountManagement_TwoFactorStatus_enabled = "enabled";
		public const string C_Config_AccountManagement_TwoFactorStatus_disabled = "disabled";
		public const string Q_delete_account_item_confirm = "Do you really want to delete the device \"{0}\"?";
		public const string QP_delete_account_items_confirm = "Do you really want to delete the selected devices?";
		public static readonly PluralText PP_delete_account_items_text = new PluralText("The device will be deleted.", "{0} devices will be deleted.");
		public static readonly PluralText PP_delete_account_items_fail = new PluralText("The device could not be deleted: {0}", "The devices could not be deleted: {0}");
		public const string M_password_mismatch = "The passwords do not match.";
		public const string M_password_mismatch_reason = "The password does not meet the requirements: {0}";
		public const string M_config_2fa_init_wait_text = "Preparing two-factor authentication ...";
		public const string M_config_2fa_init_error = "Two-factor authentication could not be set up: {0}";
		public const string Message_config_2fa_init_error_no_details = "No details available.";
		public const string M_config_2fa_activate_wait_text = "Activating two-factor authentication ...";
		public const string Message_login_2fa_error_invalid = "The code is invalid.";
		public const string M_config_2fa_reset_wait_text = "Resetting two-factor authentication ...";
		public const string M_config_2fa_reset_error = "Two-factor authentication could not be reset: {0}";
	}

	/// <summary>String extension: "text".tr(args) = tr._("text", args).</summary>
	public static class TrExtensions
	{
		public static string tr(this string text, params object[] args) => MelnoTec.Common.tr._(text, args);
	}
}
