// Stand-in for JulMar.Atapi (TAPI telephony device): a manager that starts and stops and reports no lines.
using System;

namespace JulMar.Atapi
{
	[Flags] public enum CallState { Unknown = 0, Idle = 1, Offering = 2, Dialtone = 8, Dialing = 16, Ringback = 32, Busy = 64, Connected = 256, Disconnected = 16384 }
	[Flags] public enum CallOrigins { Unknown = 0, Outbound = 1, Internal = 2, External = 4 }

	public interface ITapiCall
	{
		CallOrigins CallOrigin { get; }
		string CallerId { get; }
		string CalledId { get; }
		void Drop();
	}

	public class NewCallEventArgs : EventArgs { public ITapiCall Call { get; } }
	public class CallStateEventArgs : EventArgs { public ITapiCall Call { get; } public CallState CallState { get; } }
	public class CallInfoChangeEventArgs : EventArgs { public ITapiCall Call { get; } }

	public class TapiLine : IDisposable
	{
		public string Name { get; }
		public void Monitor() { }
		public ITapiCall MakeCall(string number) => null;
		public void Dispose() { }
	}

	public class TapiManager
	{
		public TapiManager(string appName) { }
		public TapiLine[] Lines { get; } = new TapiLine[0];
		public event EventHandler<NewCallEventArgs> NewCall;
		public event EventHandler<CallStateEventArgs> CallStateChanged;
		public event EventHandler<CallInfoChangeEventArgs> CallInfoChanged;
		public bool Initialize() => true;
		public void Shutdown() { }
	}
}

// Short namespace name of the TAPI library that src/ imports with using but takes no type from (declared empty).
namespace Atapi { }
