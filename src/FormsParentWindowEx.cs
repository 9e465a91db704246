/*
 * Adapts a Windows Forms form to the ParentWindowEx contract, forwarding show, close, activation,
 * dialog hosting and cross-thread invocation to the wrapped form. The constructor reads the form's
 * handle, builds the id from it and hooks Closing and Closed, which pass the close onto the base
 * class's OnClosing and OnClosed. After Closed the form reference is cleared, so every member
 * falls back to formless behaviour: flags report false and Invoke runs actions inline.
 */
namespace TorroNix
{
	using System;
	using System.Linq;
	using System.Windows;
	using System.Windows.Forms;

	using MelnoTec.Common;

	internal class FormsParentWindowEx : ParentWindowEx
	{
		#region Private members

		public Form m_form;
		private IntPtr m_handle;
		private string m_id;
		private string m_type;
		#endregion Private members

		/// <inheritdoc />
		public FormsParentWindowEx(Form form, string type)
		{
			m_type = type;
			m_form = form;
			if(form != null)
			{
				// Reading Form.Handle creates the native window if it does not exist yet; the id
				// uses its decimal value, so handle 0x1A2B gives "FORMS_6699".
				this.m_handle = this.m_form.Handle;

				this.m_id = "FORMS_" + this.m_handle.ToString();

				this.m_form.Closing += OnWindowClosing;
				this.m_form.Closed += OnWindowClosed;
			}
		}

		/// <inheritdoc />
		public override MessageBoxResult ShowMessage(string message, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
		{
			return this.InternalShowMessageBox(message, caption, button, image, defaultResult);
		}

		/// <inheritdoc />
		public override bool CanClose()
		{
			if (this.m_form == null)
			{
				return true;
			}

			// Closing is allowed only when the form owns no other forms; the check runs directly
			// on the form's thread.
			if (!this.m_form.InvokeRequired)
			{
				return !this.m_form.OwnedForms.Any();
			}

			bool d = false;

			// Invoke blocks until the lambda has run on the form's thread, so d holds the result
			// before it is returned.
			m_form.Invoke(new System.Action(() => d = !m_form.OwnedForms.Any()));

			return d;
		}

		/// <inheritdoc />
		public override DialogResult HostDialog(Form form)
		{
			return form.ShowDialog(this.m_form);
		}

		private void OnWindowClosed(object sender, EventArgs e)
		{
			// Handlers are detached before the reference is cleared, so the wrapper no longer
			// holds on to the closed form's events.
			this.m_form.Closing -= this.OnWindowClosing;
			this.m_form.Closed -= this.OnWindowClosed;
			this.OnClosed();

			this.m_form = null;
			this.m_handle = IntPtr.Zero;
		}

		private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The |= keeps a cancel already set by another handler, and a true result from
			// OnClosing cancels the close.
			e.Cancel |= this.OnClosing();
		}

		#region Public members

		/// <inheritdoc />
		public override string Id
		{
			get
			{
				return this.m_id;
			}
		}

		/// <inheritdoc />
		public override string Type
		{
			get
			{
				return this.m_type;
			}
		}

		/// <inheritdoc />
		public override IntPtr Handle
		{
			get
			{
				return this.m_handle;
			}
		}

		/// <inheritdoc />
		public override void Show()
		{
			if (this.m_form != null)
			{
				this.m_form.Show();
			}
			// The request notification is raised even when there is no form.
			this.OnShowWindowRequest();
		}

		/// <inheritdoc />
		public override void Close()
		{
			if (this.m_form != null)
			{
				this.m_form.Close();
			}
			this.OnCloseWindowRequest();
		}

		/// <inheritdoc />
		public override bool InvokeRequired
		{
			get
			{
				return this.m_form != null && this.m_form.InvokeRequired;
			}
		}

		/// <inheritdoc />
		public override void Invoke(System.Action action)
		{
			if (this.m_form == null)
			{
				action();
				return;
			}

			this.m_form.Invoke(action);
		}

		/// <inheritdoc />
		public override T Invoke<T>(Func<T> action)
		{
			if (this.m_form == null)
			{
				return action();
			}

			return (T)this.m_form.Invoke(action);
		}
		/// <inheritdoc />
		public override System.Threading.Tasks.Task InvokeAsync(System.Action action)
		{
			if (this.m_form == null)
			{
				return System.Threading.Tasks.Task.Run(action);
			}

			return System.Threading.Tasks.Task.Factory.FromAsync(this.m_form.BeginInvoke(action), (r) =>
			{
				// If the form was closed before completion, the ?. makes the end step yield null
				// instead of calling EndInvoke.
				return this.m_form?.EndInvoke(r);
			}
			);
		}

		/// <inheritdoc />
		public override System.Threading.Tasks.Task<T> InvokeAsync<T>(Func<T> action)
		{
			if (this.m_form == null)
			{
				return System.Threading.Tasks.Task.Run(action);
			}

			// A local copy is captured because m_form can be set to null by OnWindowClosed before
			// the EndInvoke callback runs.
			Form form = this.m_form;

			// The action is wrapped so an exception thrown on the form's thread is caught there
			// and returned in the tuple.
			System.Func<Func<T>, (T result, Exception exception)> gs = (a) =>
			{
				try
				{
					return (a(), default(Exception));
				}
				catch(Exception exception)
				{
					return (default(T), exception);
				}
			};

			System.Func<IAsyncResult, T> getresult = (r) =>
			{
				(T result, Exception exception) val = ((T, Exception))form.EndInvoke(r);
				if (val.exception != null)
				{
					// A captured exception is rethrown wrapped in ContainerException, so the
					// returned task faults with it.
					throw new MelnoTec.Common.ContainerException(val.exception);
				}
				return val.result;
			};

			return System.Threading.Tasks.Task.Factory.FromAsync(form.BeginInvoke(gs, action), getresult);
		}

		/// <inheritdoc />
		public override bool CanFocus
		{
			get
			{
				return this.m_form != null && this.m_form.CanFocus;
			}
		}

		/// <inheritdoc />
		public override bool Visible
		{
			get
			{
				return this.m_form != null && this.m_form.Visible;
			}
		}

		/// <inheritdoc />
		public override bool IsFocussed
		{
			get
			{
				return this.m_form != null && this.m_form.Focused;
			}
		}

		/// <inheritdoc />
		public override void Activate()
		{
			if (this.m_form != null)
			{
				this.Invoke(() =>
				{
					// A minimized form is first restored through the native ShowWindow call and
					// then activated.
					if (this.m_form.WindowState == FormWindowState.Minimized)
					{
						Win32.ShowWindow(this.Handle, (int)Win32.SW.SW_RESTORE);
					}

					this.m_form.Activate();
				});

				// OnActivated is raised on the calling thread after the synchronous Invoke has
				// returned.
				this.OnActivated();
			}
		}
		#endregion Public members
	}
}
