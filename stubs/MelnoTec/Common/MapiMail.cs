// Stand-in for MelnoTec.Common.MAPIMailTo and MAPIException (maker's Simple MAPI mail helper): hands a mail to the default mail program via MAPISendMail.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MelnoTec.Common
{
	public class MAPIException : Exception
	{
		public MAPIException(int code) : base(tr._("The mail program reported error {0}.", code)) { Code = code; }
		public int Code { get; }
	}

	public class MAPIMailTo
	{
		private readonly List<MapiRecipDesc> m_recipients = new List<MapiRecipDesc>();
		private readonly List<MapiFileDesc> m_files = new List<MapiFileDesc>();

		public void AddRecipientTo(string address) => Add(address, 1);
		public void AddRecipientCC(string address) => Add(address, 2);
		public void AddRecipientBCC(string address) => Add(address, 3);

		private void Add(string address, int kind)
		{
			if (!string.IsNullOrWhiteSpace(address))
				m_recipients.Add(new MapiRecipDesc { ulRecipClass = kind, lpszName = address, lpszAddress = "SMTP:" + address });
		}

		public void AddAttachment(string path, string displayName) => m_files.Add(new MapiFileDesc { nPosition = -1, lpszPathName = path, lpszFileName = displayName });

		/// <summary>Opens the mail in the mail program for editing.</summary>
		public void SendMailPopup(string subject, string body) => Send(subject, body, MAPI_LOGON_UI | MAPI_DIALOG);

		/// <summary>Sends the mail without showing it.</summary>
		public void SendMailDirect(string subject, string body) => Send(subject, body, MAPI_LOGON_UI);

		private void Send(string subject, string body, int flags)
		{
			var msg = new MapiMessage { lpszSubject = subject, lpszNoteText = body };
			var allocs = new List<IntPtr>();
			try
			{
				msg.lpRecips = Alloc(m_recipients, allocs);
				msg.nRecipCount = m_recipients.Count;
				msg.lpFiles = Alloc(m_files, allocs);
				msg.nFileCount = m_files.Count;
				int res = MAPISendMail(IntPtr.Zero, IntPtr.Zero, msg, flags, 0);
				if (res != 0 && res != MAPI_USER_ABORT)
					throw new MAPIException(res);
			}
			finally
			{
				foreach (var p in allocs) Marshal.FreeHGlobal(p);
			}
		}

		private static IntPtr Alloc<T>(List<T> items, List<IntPtr> allocs)
		{
			if (items.Count == 0) return IntPtr.Zero;
			int size = Marshal.SizeOf(typeof(T));
			IntPtr p = Marshal.AllocHGlobal(size * items.Count);
			allocs.Add(p);
			for (int i = 0; i < items.Count; i++)
				Marshal.StructureToPtr(items[i], p + i * size, false);
			return p;
		}

		private const int MAPI_LOGON_UI = 1, MAPI_DIALOG = 8, MAPI_USER_ABORT = 1;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		private class MapiMessage
		{
			public int ulReserved;
			public string lpszSubject, lpszNoteText, lpszMessageType, lpszDateReceived, lpszConversationID;
			public int flFlags;
			public IntPtr lpOriginator;
			public int nRecipCount;
			public IntPtr lpRecips;
			public int nFileCount;
			public IntPtr lpFiles;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		private struct MapiRecipDesc
		{
			public int ulReserved, ulRecipClass;
			public string lpszName, lpszAddress;
			public int ulEIDSize;
			public IntPtr lpEntryID;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		private struct MapiFileDesc
		{
			public int ulReserved, flFlags, nPosition;
			public string lpszPathName, lpszFileName;
			public IntPtr lpFileType;
		}

		[DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
		private static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);
	}
}
