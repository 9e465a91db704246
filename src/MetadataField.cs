// TorroNix.MetadataField: a connection's cached metadata field definition (server MetaField), loaded in the background.
namespace TorroNix
{
	using System;
	using System.Linq;
	using System.Threading.Tasks;
	using MelnoTec.Common;
	using MelnoTec.DMS.Connection.Types;

	internal class MetadataField
	{
		private readonly SystemConnection m_connection;
		private MetaField m_field;
		private bool m_loaded;
		private bool m_notExists;
		private Task m_loading;

		public MetadataField(SystemConnection connection, string id)
		{
			m_connection = connection;
			Id = id;
		}

		/// <summary>Raised when the field definition was (re)loaded.</summary>
		public event EventHandler ValuesChanged;

		public event EventHandler ValueProviderChanged;

		public event EventHandler PossibleValuesChanged;

		public string Id { get; }

		/// <summary>The server's field definition; loaded synchronously on first use.</summary>
		public MetaField ServerField
		{
			get
			{
				if (!m_loaded)
					Apply(Fetch());
				return m_field;
			}
		}

		public string Name => ServerField?.Name ?? Id;

		public string FieldType => ServerField?.Type.ToString();

		public bool ReadOnly => ServerField?.ReadOnly == true;

		/// <summary>True while the definition is not loaded; starts loading it in the background.</summary>
		public bool NeedsValues
		{
			get
			{
				if (m_loaded)
					return false;
				StartLoading();
				return true;
			}
		}

		/// <summary>True once a load found no such field on the server.</summary>
		public bool NotExists => m_loaded && m_notExists;

		/// <summary>Setting it marks the definition stale and reloads it in the background.</summary>
		public bool NeedsUpdate
		{
			get => !m_loaded;
			set
			{
				if (!value)
					return;
				lock (this)
					m_loaded = false;
				StartLoading();
			}
		}

		private MetaField Fetch() => m_connection.GetFields(new[] { Id })?.FirstOrDefault();

		private void StartLoading()
		{
			lock (this)
			{
				if (m_loading != null && !m_loading.IsCompleted)
					return;
				m_loading = Task.Run(() => Apply(Fetch())).ContinueWith(t =>
				{
					if (t.IsFaulted)
						Logging.WriteException(t.Exception);
					else
					{
						ValuesChanged?.Invoke(this, EventArgs.Empty);
						ValueProviderChanged?.Invoke(this, EventArgs.Empty);
						PossibleValuesChanged?.Invoke(this, EventArgs.Empty);
					}
				});
			}
		}

		private void Apply(MetaField field)
		{
			lock (this)
			{
				m_field = field;
				m_notExists = field == null;
				m_loaded = true;
			}
		}
	}
}
