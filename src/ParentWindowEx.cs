/*
 * Extends the parent window base with visibility, focus and lifetime members, plus events that
 * subclasses raise through the protected On methods.
 */
namespace TorroNix
{
using MelnoTec.Common;
	using MelnoTec.DMS.ClientPlugin.API;
using System;
	using System.ComponentModel;

	internal abstract class ParentWindowEx : ParentWindow, IParentWindowEx
	{
		public abstract string Type { get; }

		public abstract bool Visible { get; }

		public abstract bool IsFocussed { get; }

		public abstract bool CanFocus { get; }

		#region Methods ((overidable)

		public abstract void Show();

		public abstract void Close();

		public abstract void Activate();

		#endregion

		#region Events

		public event CancelEventHandler Closing;

		public event EventHandler Closed;

		public event EventHandler Activated;

		public event EventHandler Deactivated;

		/// <summary>
		/// Raised by OnActivated and OnDeactivated right after Activated and Deactivated.
		/// </summary>
		public event EventHandler FSActivated, FSDeactivated;

		public event EventHandler ShowWindowRequest, CloseWindowRequest;

		protected void OnShowWindowRequest()
		{
			ShowWindowRequest?.Invoke(this, EventArgs.Empty);
		}

		protected void OnCloseWindowRequest()
		{
			CloseWindowRequest?.Invoke(this, EventArgs.Empty);
		}

		protected void OnClosed()
		{
			Closed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// By default closing is allowed; subclasses can override this to refuse.
		/// </summary>
		public virtual bool CanClose()
		{
			return true;
		}

		/// <summary>
		/// Returns true when any Closing handler set Cancel, so the caller should abort the close.
		/// With no handlers it returns false.
		/// </summary>
		protected bool OnClosing()
		{
			CancelEventArgs e = new CancelEventArgs();
			Closing?.Invoke(this, e);
			return e.Cancel;
		}

		protected void OnActivated()
		{
			Activated?.Invoke(this, EventArgs.Empty);
			FSActivated?.Invoke(this, EventArgs.Empty);
		}

		protected void OnDeactivated()
		{
			Deactivated?.Invoke(this, EventArgs.Empty);
			FSDeactivated?.Invoke(this, EventArgs.Empty);
		}

		#endregion
	}
}
