// Stand-in for IWshRuntimeLibrary.WshShell (Windows Script Host COM object): hands on to the registered WScript.Shell, throws where there is none.
using System;
using System.Reflection;

namespace IWshRuntimeLibrary
{
	public class WshShell
	{
		private readonly object m_Shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));

		public object CreateShortcut(string pathLink)
		{
			return m_Shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, m_Shell, new object[] { pathLink });
		}
	}
}
