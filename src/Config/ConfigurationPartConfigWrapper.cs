/*
 * Wraps one ConfigurationPartConfig for data binding and adds the credential objects it applies
 * to, with change notification. Adding or removing credentials raises UserList, SetPosition raises
 * Priority, and IsEditable follows the lock held by the owning tree item.
 */
using MelnoTec.DMS.ClientPlugin.API.Credentials;
using MelnoTec.DMS.Connection;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace TorroNix.Config
{
	public class ConfigurationPartConfigWrapper : INotifyPropertyChanged
	{
		private ObservableCollection<ICredentialObject> m_CredObjects;
		private ICredentialObject m_SelectedCredObject;

		internal ConfigurationPartConfigWrapper(ConfigurationPartConfig part)
		{
			ConfigPart = part;
			m_CredObjects = new ObservableCollection<ICredentialObject>();
			m_CredObjects.CollectionChanged += credObjects_CollectionChanged;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public ConfigurationPartConfig ConfigPart { get; private set; }

		public ObservableCollection<ICredentialObject> CredObjects
		{
			get { return m_CredObjects; }
		}

        /// <summary>
        /// Notifies only when a different instance is assigned; assigning the same reference raises
        /// nothing.
        /// </summary>
        [JsonIgnore]
        public ICredentialObject SelectedCredObject
		{
			get { return m_SelectedCredObject; }
			set
			{
				bool raise = !ReferenceEquals(this.m_SelectedCredObject, value);
				this.m_SelectedCredObject = value;
                if (raise)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedCredObject"));
                }
			}
		}

		/// <summary>
		/// Left out of JSON like the other marked members; while it is null, IsEditable is false.
		/// </summary>
		[JsonIgnore]
		internal PushedGlobalSettingsConfigItem TreeItem { get; set; }

		[JsonIgnore]
		public string UserList
		{
			// Joins the sorted display names with "; ": Bob and Ann give "Ann; Bob", and no
			// credentials give an empty string.
			get
			{
				// OrderBy advises to sort by localized string representation
				var userArray = CredObjects.Select(x => x.DisplayName).OrderBy(o => o).ToArray();
				if (userArray.Length == 0)
				{
					return string.Empty;
				}

				return string.Join("; ", userArray);
			}
		}

		public GlobalConfigType ConfigType { get; set; }

        [JsonIgnore]
        public int Priority
		{
			// Position plus one: Position 0 shows as priority 1.
			get { return ConfigPart.Position + 1; }
		}

		void credObjects_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UserList"));
		}

		internal void SetPosition(int i)
		{
			// Priority is raised here because it is derived from the position that was just
			// changed.
			ConfigPart.Position = i;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Priority"));
		}

        [JsonIgnore]
        public bool IsEditable
		{
			get { return TreeItem != null && TreeItem.HasLock; }
		}
	}
}
