namespace TorroNix
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows.Forms;

	/// <summary>
	/// Enables invoking an action on a control's thread without waiting for it to finish.
	/// </summary>
	static class AccumInvoke
	{
		private static List<Tuple<Control, Action>> delays = new List<Tuple<Control, Action>>();

		/// <summary>
		/// Asynchron invokes an action on its control ignoring duplicated actions.
		/// </summary>
		/// <param name="control">The control to invoke on. (For winform gui updates use the affected control)</param>
		/// <param name="action">The action</param>
		/// <param name="delay">An optional delay within to ignore occuring duplicates.</param>
		public static void Queue(Control control, Action action, int delay = 0)
		{
			lock (delays)
			{
				// Duplicates are matched by reference on both control and delegate, so only an
				// identical delegate instance is ignored.
				var already = delays.FirstOrDefault(a => a.Item1 == control && a.Item2 == action);
				if (already == null)
				{
					already = new Tuple<Control, Action>(control, action);
					delays.Add(already);

					if (delay > 0)
					{
						// With a delay, the entry stays in the list for that time, absorbing
						// repeats, and the action runs only afterwards. This blocks a pool thread
						// while it sleeps.
						System.Threading.ThreadPool.QueueUserWorkItem(_ =>
						{
							System.Threading.Thread.Sleep(delay);
							control.Invoke((Action)(() => Remove(already)));
						});
					}
					else
					{
						control.BeginInvoke((Action)(() => Remove(already)));
					}
				}
			}
		}

		/// <summary>
		/// Removes the action and invokes the action
		/// </summary>
		private static void Remove(Tuple<Control, Action> tuple)
		{
			lock (delays)
			{
				// Removed before running, so a Queue call made by the action itself is not
				// swallowed.
				delays.Remove(tuple);
			}
			tuple.Item2();
		}
	}
}
