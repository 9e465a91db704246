// Stand-in for MelnoTec.SME.GUI.Progress (maker's job runner library): runs jobs with progress reporting; the window part is in ProgressDialog.cs.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using TorroNix;

namespace MelnoTec.SME.GUI.Progress
{
	/// <summary>Parent window handed to a job: the caller's window plus the job's progress.</summary>
	public interface IProgressParentWindow : IParentWindow
	{
		IProgressStatus Progress { get; }
		IParentWindow Parent { get; }
	}

	/// <summary>Progress display that also shows whether jobs are running (main window status bar).</summary>
	public interface IExtProgressStatus : IProgressStatus
	{
		void SetJobRunning(bool running);
	}

	/// <summary>Progress state of a job (bindable, no UI); window calls go to the owner window or run directly.</summary>
	public class JobProgressModel : IExtProgressStatus, INotifyPropertyChanged
	{
		private int m_running;
		private string m_line1, m_line2;
		private double m_percent = -1;

		public JobProgressModel(IParentWindow owner) { Owner = owner; }

		public IParentWindow Owner { get; }
		public string Title { get; set; }
		public bool CanCancel { get; set; } = true;
		public string Line1 => m_line1;
		public string Line2 => m_line2;
		/// <summary>0..100, or -1 while unknown.</summary>
		public double Percent => m_percent;
		public bool IsIndeterminate => m_percent < 0;
		public bool IsJobRunning => m_running > 0;

		public event PropertyChangedEventHandler PropertyChanged;

		private volatile bool m_cancel;
		public virtual bool Cancel => m_cancel;

		/// <summary>Asks the job to stop (it sees <see cref="Cancel"/>).</summary>
		public void RequestCancel()
		{
			if (CanCancel) { m_cancel = true; Raise(nameof(Cancel)); }
		}

		public virtual void Status(double val, string line1, string line2, bool force)
		{
			m_percent = val < 0 ? -1 : Math.Min(100, val);
			m_line1 = line1 ?? string.Empty;
			m_line2 = line2 ?? string.Empty;
			Raise(nameof(Percent)); Raise(nameof(IsIndeterminate)); Raise(nameof(Line1)); Raise(nameof(Line2));
		}

		public virtual void SetJobRunning(bool running)
		{
			if (running) Interlocked.Increment(ref m_running);
			else if (m_running > 0) Interlocked.Decrement(ref m_running);
			Raise(nameof(IsJobRunning));
		}

		protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

		public virtual IntPtr Handle => Owner?.Handle ?? IntPtr.Zero;
		public bool InvokeRequired => Owner?.InvokeRequired ?? false;
		public void Invoke(Action action) { if (Owner != null) Owner.Invoke(action); else action(); }
		public T Invoke<T>(Func<T> action) => Owner != null ? Owner.Invoke(action) : action();
		public Task InvokeAsync(Action action) => Owner?.InvokeAsync(action) ?? Task.Run(action);
		public Task<T> InvokeAsync<T>(Func<T> action) => Owner?.InvokeAsync(action) ?? Task.Run(action);
	}

	/// <summary>Progress of the main window (status bar).</summary>
	public class MainWindowProgressModel : JobProgressModel
	{
		public MainWindowProgressModel(IParentWindow owner) : base(owner) { }
	}

	public static class ProgressWrapper
	{
		private static int s_background;

		/// <summary>True while a job started with RunBackgroundJob runs.</summary>
		public static bool HasRunningBackgroundJobs => s_background > 0;

		/// <summary>Runs the job and waits for it; on the UI thread a progress window is shown while it runs. Exceptions of the job pass to the caller.</summary>
		public static void RunJob(IParentWindow parent, string title, Action<IProgressParentWindow> job, ProgressWindow.Options options = ProgressWindow.Options.Default)
			=> RunJob<object>(parent, title, p => { job(p); return null; }, options);

		public static T RunJob<T>(IParentWindow parent, string title, Func<IProgressParentWindow, T> job, ProgressWindow.Options options = ProgressWindow.Options.Default)
		{
			var model = new JobProgressModel(parent) { Title = title, CanCancel = !options.HasFlag(ProgressWindow.Options.NoCancel) };
			model.Status(-1, title, null, true);
			var pw = new ProgressParentWindow(model, parent);
			Func<object> work = () => job(pw);
			object result = SynchronizationContext.Current?.GetType().Name == "DispatcherSynchronizationContext"
				? RunWithDialog(model, work, options)
				: work();
			return (T)result;
		}

		// kept apart so that the WPF window type is only loaded when a UI thread runs a job
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static object RunWithDialog(JobProgressModel model, Func<object> work, ProgressWindow.Options options) => ProgressDialog.Run(model, work, options);

		/// <summary>Starts the job on a worker thread and returns at once; progress goes to <paramref name="progress"/>, errors to the log.</summary>
		public static void RunBackgroundJob(IExtProgressStatus progress, IParentWindow parent, Action<IProgressParentWindow> job, bool smallInbetweenView = false)
		{
			IProgressStatus status = progress ?? (IProgressStatus)new JobProgressModel(parent);
			var pw = new ProgressParentWindow(status, parent);
			Interlocked.Increment(ref s_background);
			progress?.SetJobRunning(true);
			Task.Run(() =>
			{
				try { job(pw); }
				catch (Exception ex) { Logging.WriteException(ex); }
				finally
				{
					Interlocked.Decrement(ref s_background);
					progress?.SetJobRunning(false);
				}
			});
		}

		/// <summary>Passes progress to an <see cref="IProgressReceiver"/>.</summary>
		public class ReceiverWrapper : JobProgressModel
		{
			private readonly IProgressReceiver m_receiver;

			public ReceiverWrapper(IParentWindow parent, IProgressReceiver receiver) : base(parent) { m_receiver = receiver; }

			public override bool Cancel => m_receiver.Cancel;
			public override IntPtr Handle => m_receiver.WindowHandle;

			public override void Status(double val, string line1, string line2, bool force)
			{
				base.Status(val, line1, line2, force);
				m_receiver.SetProgress(val);
				m_receiver.SetMessage(line1, line2);
			}

			public override void SetJobRunning(bool running) => m_receiver.SetJobRunning(running);
		}
	}

	/// <summary>A job that runs on its own thread and talks to its starter by notifications: progress, halts waiting for a decision (Resume), the end.</summary>
	public class BackgroundJob
	{
		public const string TypeProgress = "Progress", TypeHalt = "Halt", TypeFinished = "Finished", TypeError = "Error";
		private static int s_lastId;
		private readonly List<Notification> m_notes = new List<Notification>();
		private readonly ManualResetEventSlim m_resume = new ManualResetEventSlim(false);

		public BackgroundJob() { Id = Interlocked.Increment(ref s_lastId); }

		public int Id { get; }
		public string Name { get; private set; }
		public bool IsRunning { get; private set; }

		private volatile bool m_cancel;
		/// <summary>Set to ask the job to stop; also ends a halt.</summary>
		public bool Cancel
		{
			get => m_cancel;
			set { m_cancel = value; if (value) m_resume.Set(); }
		}

		/// <summary>Arguments given by the last <see cref="Resume"/>.</summary>
		public Dictionary<string, string> Params { get; private set; }

		/// <summary>Runs <paramref name="worker"/>(args) on a new thread; a Dictionary&lt;string,string&gt; result goes into the Finished notification.</summary>
		public void Start(string name, Delegate worker, params object[] args)
		{
			Name = name;
			IsRunning = true;
			new Thread(() =>
			{
				try
				{
					var result = worker.DynamicInvoke(args) as Dictionary<string, string>;
					Post(TypeFinished, null, result);
				}
				catch (Exception ex)
				{
					var e = ex.Unwrap();
					Logging.WriteException(e);
					Post(TypeError, e.Message, null);
				}
				finally { IsRunning = false; }
			}) { IsBackground = true, Name = name }.Start();
		}

		private void Post(string type, string message, Dictionary<string, string> args)
		{
			lock (m_notes)
				m_notes.Add(new Notification { Timestamp = DateTime.Now, Type = type, Message = message, Parameters = args == null ? null : new Dictionary<string, string>(args) });
		}

		/// <summary>The notifications posted since the last call.</summary>
		public List<Notification> GetNotifications()
		{
			lock (m_notes)
			{
				var r = m_notes.ToList();
				m_notes.Clear();
				return r;
			}
		}

		/// <summary>Posts a progress notification (val of max; -1 = unknown).</summary>
		public void NotifyProgress(long val, long max, string action, Dictionary<string, string> args)
		{
			var p = args == null ? new Dictionary<string, string>() : new Dictionary<string, string>(args);
			p["val"] = val.ToString();
			p["max"] = max.ToString();
			Post(TypeProgress, action, p);
		}

		/// <summary>Posts a halt with <paramref name="args"/> (and the error) and blocks until Resume or Cancel.</summary>
		public void WaitForResume(Dictionary<string, string> args, Exception error = null)
		{
			m_resume.Reset();
			Post(TypeHalt, error?.Message, args);
			m_resume.Wait();
		}

		/// <summary>Ends the halt; the job reads <paramref name="args"/> from <see cref="Params"/>.</summary>
		public void Resume(Dictionary<string, string> args)
		{
			Params = args;
			m_resume.Set();
		}
	}
}
