// TorroNix.Message: the program's message boxes; texts are built and logged here, shown through the parent window (or a message box) as the last step.
namespace TorroNix
{
	using System;
	using System.Collections;
	using System.Linq;
	using System.Windows;
	using MelnoTec.Common;
	using MelnoTec.DMS.ClientPlugin.API;

	/// <summary>
	/// The error methods log first and then show the box. They return nothing; Question and
	/// OkCancel return the button the user chose.
	/// </summary>
	internal static class Message
	{
		/// <summary>
		/// Error(Enum) turns enum values into codes with Convert.ToInt32, so Errors.GeneralError
		/// becomes code 1.
		/// </summary>
		public enum eErrorType { Generic = 1, GeneralMFC = 2 }

		/// <summary>
		/// Error(Enum) treats Icon specially: Icon.StopSign gives code 0 and the Stop image, so the
		/// text gets no error-code line.
		/// </summary>
		public enum Icon { StopSign }

		public enum Errors { GeneralError = 1 }

		public enum CommandMessageCode { DNDError = 1 }

		/// <summary>
		/// Each thread has its own centring owner, and it starts as null. A helper on one thread
		/// does not change where boxes on another thread are centred.
		/// </summary>
		[ThreadStatic]
		private static System.Windows.Forms.IWin32Window s_centerOwner;

		/// <summary>While alive, message boxes without a parent window are centred over the given window.</summary>
		public sealed class MessageBoxCenterHelper : IDisposable
		{
			/// <summary>
			/// This is the owner that was in effect before this helper and is restored on Dispose,
			/// so helpers nest. With helper A outside B, boxes centre over B while B lives and over
			/// A again after B is disposed.
			/// </summary>
			private readonly System.Windows.Forms.IWin32Window m_previous;

			public MessageBoxCenterHelper(System.Windows.Forms.IWin32Window owner)
			{
				m_previous = s_centerOwner;
				s_centerOwner = owner;
			}

			/// <summary>
			/// The field is per thread, so Dispose has to run on the thread that created the
			/// helper.
			/// </summary>
			public void Dispose() => s_centerOwner = m_previous;
		}

		public static string Caption => System.Windows.Forms.Application.ProductName;

		/// <summary>Text of an error message: the given text (or the exception's), the arguments and the error code.</summary>
		public static string ErrorText(int code, Exception ex, object args, string text)
		{
			// A non-empty text takes precedence over the exception's message. If there is neither,
			// the result is the empty string.
			string msg = !string.IsNullOrEmpty(text) ? text : ex?.Unwrap().Message ?? string.Empty;
			// A string is IEnumerable of its characters, so it is excluded here and logged whole.
			// A list is joined with spaces: an array holding "a" and 3 logs "a 3", null items
			// become empty, and an empty list logs nothing.
			if (args is IEnumerable list && !(args is string))
			{
				string a = string.Join(" ", list.Cast<object>().Select(o => o?.ToString()));
				if (a.Length > 0)
					Logging.WriteInfo("Error {0} arguments: {1}", code, a);
			}
			else if (args != null)
			{
				// Arguments only go to the log and never into the returned text.
				Logging.WriteInfo("Error {0} arguments: {1}", code, args);
			}
			// Code 0 leaves out the code line. For example, code 5 with "Disk full" gives "Disk
			// full", a blank line, and then the code line.
			return code != 0 ? msg + Environment.NewLine + Environment.NewLine + tr._("Error code: {0}", code) : msg;
		}

		public static void ErrorBox(IParentWindow pwin, string text)
		{
			Logging.WriteError(text);
			Show(pwin, text, Caption, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
		}

		public static void Error(IParentWindow pwin, int code, Exception ex, object args = null, string details = null)
		{
			ShowError(pwin, code, ex, args, details, MessageBoxImage.Error, Caption);
		}

		public static void Error(IParentWindow pwin, int code, Exception ex, string comment)
		{
			ShowError(pwin, code, ex, null, comment, MessageBoxImage.Error, Caption);
		}

		public static void Error(IParentWindow pwin, Enum code, Exception ex, object args = null, string details = null)
		{
			// Any other enum is converted to int; a value outside the Int32 range makes
			// Convert.ToInt32 throw an OverflowException.
			ShowError(pwin, code is Icon ? 0 : Convert.ToInt32(code), ex, args, details, code is Icon ? MessageBoxImage.Stop : MessageBoxImage.Error, Caption);
		}

		public static void InternalError(IParentWindow pwin, int code, Exception ex, object args, string details)
		{
			// The only difference from Error is the caption.
			ShowError(pwin, code, ex, args, details, MessageBoxImage.Error, tr._("Internal error"));
		}

		public static void InternalError(IParentWindow pwin, Enum code, Exception ex, object args, string details)
		{
			InternalError(pwin, Convert.ToInt32(code), ex, args, details);
		}

		private static void ShowError(IParentWindow pwin, int code, Exception ex, object args, string details, MessageBoxImage image, string caption)
		{
			string text = ErrorText(code, ex, args, details);
			Logging.WriteError(text);
			// The exception is logged after the text, so the log shows the user text first.
			if (ex != null)
				Logging.WriteException(ex);
			Show(pwin, text, caption, MessageBoxButton.OK, image, MessageBoxResult.OK);
		}

		public static MessageBoxResult Question(IParentWindow pwin, string text) => Question(pwin, MessageBoxImage.Question, text);

		/// <summary>
		/// No is passed as the default result.
		/// </summary>
		public static MessageBoxResult Question(IParentWindow pwin, MessageBoxImage image, string text) => Show(pwin, text, Caption, MessageBoxButton.YesNo, image, MessageBoxResult.No);

		public static MessageBoxResult QuestionCancel(IParentWindow pwin, MessageBoxImage image, string text) => Show(pwin, text, Caption, MessageBoxButton.YesNoCancel, image, MessageBoxResult.Cancel);

		public static MessageBoxResult OkCancel(IParentWindow pwin, string text) => OkCancel(pwin, MessageBoxImage.Question, text);

		public static MessageBoxResult OkCancel(IParentWindow pwin, MessageBoxImage image, string text) => Show(pwin, text, Caption, MessageBoxButton.OKCancel, image, MessageBoxResult.Cancel);

		public static void Info(IParentWindow pwin, string text) => Show(pwin, text, Caption, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);

		public static void Warning(IParentWindow pwin, string text)
		{
			Logging.WriteWarn(text);
			Show(pwin, text, Caption, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
		}

		/// <summary>Last step: the parent window shows the box, else a box over the centring owner or without owner.</summary>
		private static MessageBoxResult Show(IParentWindow pwin, string text, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
		{
			// A parent window, when given, takes precedence over the centring owner.
			if (pwin != null)
				return pwin.ShowMessage(text, caption, button, image, defaultResult);
			// The WPF button and image enums are cast to the WinForms enums by number, and the
			// WinForms result back to MessageBoxResult; the enums on both sides carry the same
			// numbers. On this path defaultResult is not passed on.
			if (s_centerOwner != null)
				return (MessageBoxResult)System.Windows.Forms.MessageBox.Show(s_centerOwner, text, caption, (System.Windows.Forms.MessageBoxButtons)button, (System.Windows.Forms.MessageBoxIcon)image);
			// With neither a parent window nor a centring owner, the box has no owner.
			return ShowMessageBox(null, text, caption, button, image, defaultResult, MessageBoxOptions.None);
		}

		public static MessageBoxResult ShowMessageBox(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult, MessageBoxOptions options)
		{
			return owner != null
				? MessageBox.Show(owner, text, caption, button, image, defaultResult, options)
				: MessageBox.Show(text, caption, button, image, defaultResult, options);
		}
	}
}
