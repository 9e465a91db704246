/*
 * Implements IMessageHandler with empty methods, so RequestHandler calls made from the settings
 * view produce no progress or message output; only IsFinished keeps a value.
 */
using MelnoTec.DATEVconnect;
using MelnoTec.DATEVconnect.TypeWrapper;

namespace TorroNix.DatevExport.Config
{
	internal class DummyMessageHandler : IMessageHandler
	{
		private bool m_IsFinished;

		public bool IsFinished
		{
			get
			{
				return m_IsFinished;
			}
			set
			{
				m_IsFinished = value;
			}
		}

		public void AddProtocolEntries(params ProtocolEntryWrapper[] entries)
		{
		}

		public void SetMessage(string s, Type type = Type.Information)
		{
		}

		public void SetProgress(double progress, int currentExport, int maxExports)
		{
		}

		public void ShowMessage(string message)
		{
		}
	}
}
