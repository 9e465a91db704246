// Stand-in for MelnoTec.Common IProgressStatus, IProgressStatusRange, DummyProgressStatus (maker's progress reporting contract).
using System;
using System.Threading.Tasks;
using TorroNix;

namespace MelnoTec.Common
{
	/// <summary>Receiver of a job's progress (percent, -1 = unknown) and source of its cancel request.</summary>
	public interface IProgressStatus : IWindow
	{
		bool Cancel { get; }
		void Status(double val, string line1, string line2, bool force);
	}

	/// <summary>Part of a parent progress: 0..100 here maps to start..end there.</summary>
	public interface IProgressStatusRange : IProgressStatus, IDisposable
	{
	}

	public static class ProgressStatusExtensions
	{
		public static void Status(this IProgressStatus p, double val, string line1) => p?.Status(val, line1, null, false);
		public static void Status(this IProgressStatus p, double val, string line1, bool force) => p?.Status(val, line1, null, force);
		public static void Status(this IProgressStatus p, double val, string line1, string line2) => p?.Status(val, line1, line2, false);

		public static IProgressStatusRange GetProgressRange(this IProgressStatus p, double start, double end, string text = null)
		{
			var r = new ProgressStatusRange(p, start, end);
			if (text != null)
				r.Status(0, text, null, true);
			return r;
		}
	}

	internal sealed class ProgressStatusRange : IProgressStatusRange
	{
		private readonly IProgressStatus m_parent;
		private readonly double m_start, m_end;

		internal ProgressStatusRange(IProgressStatus parent, double start, double end)
		{
			m_parent = parent ?? DummyProgressStatus.Instance;
			m_start = start;
			m_end = end;
		}

		public bool Cancel => m_parent.Cancel;

		public void Status(double val, string line1, string line2, bool force)
			=> m_parent.Status(val < 0 ? val : m_start + (m_end - m_start) * Math.Min(100, val) / 100.0, line1, line2, force);

		public void Dispose() { }

		public IntPtr Handle => m_parent.Handle;
		public bool InvokeRequired => m_parent.InvokeRequired;
		public void Invoke(Action action) => m_parent.Invoke(action);
		public T Invoke<T>(Func<T> action) => m_parent.Invoke(action);
		public Task InvokeAsync(Action action) => m_parent.InvokeAsync(action);
		public Task<T> InvokeAsync<T>(Func<T> action) => m_parent.InvokeAsync(action);
	}

	/// <summary>Progress receiver that ignores everything and never cancels.</summary>
	public class DummyProgressStatus : Singleton<DummyProgressStatus>, IProgressStatus
	{
		public bool Cancel => false;
		public void Status(double val, string line1, string line2, bool force) { }

		public IntPtr Handle => IntPtr.Zero;
		public bool InvokeRequired => false;
		public void Invoke(Action action) => action();
		public T Invoke<T>(Func<T> action) => action();
		public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
		public Task<T> InvokeAsync<T>(Func<T> action) => Task.FromResult(action());
	}
}
