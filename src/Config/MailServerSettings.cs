/*
 * View model for one mail server entry in a MailSettingsModel list, with an editable DisplayName,
 * a fixed internal Name and a FromServer flag. Changes are tracked by snapshot: SaveState records
 * the display name and validity, and HasChanges is the negation of CompareState against that
 * snapshot. Subclasses extend the snapshot and the validity and permission flags through the
 * virtual members. Equality and hashing use Name and DisplayName, and a cached context menu offers
 * copying the internal name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelnoTec.Common;
using DevExpress.Mvvm;
using DevExpress.Xpf.Bars;

namespace TorroNix.Config
{
	internal class MailServerSettings : ViewModelBase
	{
		public MailServerSettings(MailSettingsModel parent, string name, bool fromServer = false)
		{
			Parent = parent;
			Name = name;
			FromServer = fromServer;
		}


		public string DisplayName
		{
			get => GetValue<string>();
			set => SetValue(value);
		}

		public string Name { get; private set; }

		public bool FromServer { get; }

		protected MailSettingsModel Parent { get; }

		/// <summary>
		/// Before any save, the snapshot is null and invalid. A null DisplayName is also invalid,
		/// so nothing counts as changed. A DisplayName of "A" differs from null, so HasChanges is
		/// true.
		/// </summary>
		public bool HasChanges => !CompareState();

		public virtual bool IsValid => !string.IsNullOrWhiteSpace(DisplayName);

		public virtual bool ShowServerDetails => true;

		public virtual bool IsReadOnly => false;

		public virtual bool AllowAdd => true;

		public virtual bool AllowRemove => true;

		/// <summary>
		/// Raises change notifications so bound views re-read these computed properties.
		/// </summary>
		public virtual void UpdateGuiProperties()
		{
			RaisePropertyChanged(nameof(IsValid));
			RaisePropertyChanged(nameof(HasChanges));
			RaisePropertyChanged(nameof(Name));
			RaisePropertyChanged(nameof(IsReadOnly));
		}

		public void SaveCurrentSettings()
		{
			SaveState();
		}

		protected virtual string DefaultDisplayName => tr._("Neuer Mailserver");

		/// <summary>
		/// If the default name is used by another server, the next try is the default plus "-2",
		/// then "-3", and so on. This instance is ignored, and without a parent or list the default
		/// is returned.
		/// </summary>
		protected string CreateDisplayName()
		{
			string preName = DefaultDisplayName;
			int i = 1;
			string name = preName;
			while (Parent?.MailServers?.Any(a => a != this && string.Equals(a.DisplayName, name)) == true)
			{
				name = string.Format("{0}-{1}", DefaultDisplayName, ++i);
			}
			return name;
		}

		protected virtual void SaveState()
		{
			m_lastDisplayName = DisplayName;
			m_lastIsValid = IsValid;
		}

		protected virtual bool CompareState()
		{
			bool hasChanges = true;
			// The variable ends true only when both display name and validity match the snapshot,
			// meaning nothing changed. Null and empty names count as equal.
			hasChanges &= UtilityFunctions.NullEmptyEquals(m_lastDisplayName, DisplayName);
			hasChanges &= m_lastIsValid == IsValid;

			return hasChanges;
		}

		/// <summary>
		/// A null Name or DisplayName concatenates as empty, so the hash stays consistent with
		/// Equals, where null and empty match.
		/// </summary>
		public override int GetHashCode()
		{
			return (Name + "-" + DisplayName).GetHashCode();
		}

		public override bool Equals(object obj)
		{
			MailServerSettings settings = obj as MailServerSettings;
			if (settings == null)
				return false;

			if (!UtilityFunctions.NullEmptyEquals(Name, settings.Name))
				return false;
			if (!UtilityFunctions.NullEmptyEquals(DisplayName, settings.DisplayName))
				return false;

			return true;
		}

		private string m_lastDisplayName = null;
		private bool m_lastIsValid = false;


		public BarItem[] ContextMenuItems
		{
			get
			{
				// The menu is built once and cached, with one copy item bound to CopyInternalName.
				if (m_contextMenuItems == null)
				{
					List<ConfigContextMenuItem> items = new List<ConfigContextMenuItem>();

					ConfigContextMenuItem copy = new ConfigContextMenuItem();
					copy.Name = tr._("Interner Name");
					copy.IconName = "copy_16x16.png";
					copy.Command = new DelegateCommand(CopyInternalName, CanCopyInternalName);

					items.Add(copy);
                    m_contextMenuItems = items.Select(a => ContextMenuItemBuilder.BuildButton(new APIContextMenuItemWrapper(a))).ToArray();
                }


                // Checked on every read, so an entry with an empty Name shows no menu items.
                if (CanCopyInternalName())
                    return m_contextMenuItems;
                else
                    return Array.Empty<BarItem>();
            }
		}

        private void CopyInternalName()
        {
            try
            {
                // Clipboard failures are logged and not rethrown.
                Clipboard.SetText(Name);
            }
            catch (Exception e)
            {
                Logging.WriteException(e);
            }
        }

        private bool CanCopyInternalName()
        {
            return !string.IsNullOrEmpty(Name);
        }

        private BarItem[] m_contextMenuItems;
    }
}
