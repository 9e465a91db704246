// Stand-in for MelnoTec.SME.GUI.Progress.ProgressWindow (maker's progress window): its Options flags, and a plain WPF window shown while a job runs.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace MelnoTec.SME.GUI.Progress
{
	/// <summary>Holds the options of the progress window (kept free of WPF so job logic can use them anywhere).</summary>
	public static class ProgressWindow
	{
		[ThreadStatic] internal static int s_active;

		/// <summary>True while a progress window runs a job on the calling (UI) thread.</summary>
		public static bool IsActiveInCurrentThread => s_active > 0;

		[Flags]
		public enum Options
		{
			None = 0,
			Default = None,
			CanCancel = 1, AllowCancel = CanCancel, Cancelable = CanCancel, CancelButton = CanCancel, ShowCancel = CanCancel, ShowCancelButton = CanCancel,
			NoCancel = 2,
			Modal = 4,
			ModalWithoutCancel = Modal | NoCancel,
			HalfModal = 8,
			Delayed = 16, PopupAfter1000ms = Delayed,
			AutoOpen = 32,
			CloseOnComplete = 64, CloseOnSuccess = 128, CloseOnError = 256,
			NoAutoClose = 512,
			HideDetailButton = 1024, HideLowerPart = 2048, NoWindowBorder = 4096,
			OperationIsNotUndoable = 8192, OverrideClose = 16384,
			ShowDetails = 32768, ShowExecuteButton = 65536, ShowProgress = 131072, ShowRetryButton = 262144,
			UseAnims = 524288,
		}
	}

	/// <summary>Plain WPF window bound to a <see cref="JobProgressModel"/>: two text lines, a progress bar and a cancel button.</summary>
	internal class ProgressDialog : Window
	{
		private ProgressDialog(JobProgressModel model, ProgressWindow.Options options)
		{
			DataContext = model;
			Title = model.Title;
			Width = 420;
			SizeToContent = SizeToContent.Height;
			WindowStartupLocation = WindowStartupLocation.CenterScreen;
			ResizeMode = ResizeMode.NoResize;
			if (options.HasFlag(ProgressWindow.Options.NoWindowBorder))
				WindowStyle = WindowStyle.None;
			var panel = new StackPanel { Margin = new Thickness(12) };
			var l1 = new TextBlock { TextWrapping = TextWrapping.Wrap };
			l1.SetBinding(TextBlock.TextProperty, nameof(JobProgressModel.Line1));
			var l2 = new TextBlock { TextWrapping = TextWrapping.Wrap };
			l2.SetBinding(TextBlock.TextProperty, nameof(JobProgressModel.Line2));
			var bar = new ProgressBar { Height = 16, Margin = new Thickness(0, 8, 0, 8), Maximum = 100 };
			bar.SetBinding(ProgressBar.ValueProperty, new Binding(nameof(JobProgressModel.Percent)) { Mode = BindingMode.OneWay });
			bar.SetBinding(ProgressBar.IsIndeterminateProperty, new Binding(nameof(JobProgressModel.IsIndeterminate)) { Mode = BindingMode.OneWay });
			panel.Children.Add(l1);
			panel.Children.Add(l2);
			panel.Children.Add(bar);
			if (model.CanCancel)
			{
				var cancel = new Button { Content = MelnoTec.Common.tr._("Cancel"), HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 80 };
				cancel.Click += (s, e) => { model.RequestCancel(); cancel.IsEnabled = false; };
				panel.Children.Add(cancel);
			}
			Content = panel;
		}

		/// <summary>Runs <paramref name="work"/> on a worker thread, keeps this (UI) thread pumping and shows the window if the job takes longer than a moment.</summary>
		internal static object Run(JobProgressModel model, Func<object> work, ProgressWindow.Options options)
		{
			var frame = new DispatcherFrame();
			var task = Task.Run(work);
			task.ContinueWith(_ => frame.Continue = false);
			ProgressDialog dlg = null;
			var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(options.HasFlag(ProgressWindow.Options.Delayed) ? 1000 : 300) };
			timer.Tick += (s, e) =>
			{
				timer.Stop();
				if (!task.IsCompleted)
				{
					dlg = new ProgressDialog(model, options);
					dlg.Show();
				}
			};
			timer.Start();
			ProgressWindow.s_active++;
			try { Dispatcher.PushFrame(frame); }
			finally { ProgressWindow.s_active--; }
			timer.Stop();
			dlg?.Close();
			try
			{
				return task.GetAwaiter().GetResult();
			}
			catch (AggregateException ex) when (ex.InnerExceptions.Count == 1)
			{
				throw ex.InnerException;
			}
		}
	}
}
