// Stand-in for MelnoTec.DMS.PAC (the local PAC archive file): configuration, password, counts and save-as on the PACConnection's local store.
using System;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;

namespace MelnoTec.DMS.PAC
{
	public enum PacFSEntryType { Directory, File }

	public class PacArchiveTimespan
	{
		public string Name { get; set; }
		public int Years { get; set; }
		public int Months { get; set; }
		public int Days { get; set; }

		public PacArchiveTimespan Clone() => (PacArchiveTimespan)MemberwiseClone();
	}

	// Settings to change; null members are left as they are.
	public class PacConfiguration
	{
		public string Description { get; set; }
		public string Project { get; set; }
		public string DefaultVersionIncrement { get; set; }
		public int? DisplayedVersionFields { get; set; }
		public PacArchiveTimespan[] ArchiveTimespans { get; set; }
	}

	public class PACFile
	{
		private readonly PACConnection m_connection;

		public PACFile(PACConnection connection)
		{
			m_connection = connection;
		}

		public string Filename => m_connection.Filename;
		public bool ReadOnly => m_connection.ReadOnly;
		public bool HasJournalEntries => m_connection.HasJournalEntries;
		public string Id => m_connection.PacId;
		public string Description => m_connection.PacDescription;
		public string Project => m_connection.PacProject;
		public string DefaultVersionIncrement => m_connection.PacParameters?.DefaultVersionIncrement?.ToString(3);
		public int DisplayedVersionFields => m_connection.PacParameters?.DisplayedVersionFields ?? 0;

		public PacArchiveTimespan[] ArchiveTimespans => m_connection.PacParameters?.Timespans?
			.Select(t => new PacArchiveTimespan { Name = t.Name, Years = t.Years, Months = t.Months, Days = t.Days }).ToArray();

		public void ModifyConfiguration(PacConfiguration configuration)
		{
			if (configuration.Description != null)
				m_connection.PacDescription = configuration.Description;
			if (configuration.Project != null)
				m_connection.PacProject = configuration.Project;
			var old = m_connection.PacParameters;
			m_connection.PacParameters = new DmsParameters
			{
				DefaultVersionIncrement = configuration.DefaultVersionIncrement != null ? new CKVersion(configuration.DefaultVersionIncrement) : old?.DefaultVersionIncrement,
				DisplayedVersionFields = configuration.DisplayedVersionFields ?? old?.DisplayedVersionFields ?? 0,
				Timespans = configuration.ArchiveTimespans?.Select(t => new ArchiveTimespan { Name = t.Name, Years = t.Years, Months = t.Months, Days = t.Days }).ToArray() ?? old?.Timespans
			};
		}

		public void ChangePassword(string oldPassword, string newPassword) => m_connection.ChangePacPassword(oldPassword, newPassword);

		public void SaveTo(IProgressStatus progress, string filename) => m_connection.SaveTo(progress, filename);

		// Counts the folders or files below the folder with the given id (null: the whole archive).
		public uint NumEntries(string folderId, PacFSEntryType type)
		{
			uint count = 0;
			foreach (var e in m_connection.GetChildEntries(folderId ?? FileSystemEntry.Static_Root, FileSystemEntryType.Folder | FileSystemEntryType.File).Entries)
			{
				if (e.Type == FileSystemEntryType.Folder)
				{
					if (type == PacFSEntryType.Directory)
						count++;
					count += NumEntries(e.Id, type);
				}
				else if (e.Type == FileSystemEntryType.File && type == PacFSEntryType.File)
					count++;
			}
			return count;
		}
	}
}
