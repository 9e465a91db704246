using System;
using System.IO;

using DevExpress.Mvvm;

using TorroNix.PropertiesManagement.Models.Editors;

using MelnoTec.Common.Diag;
using MelnoTec.SME.Net;
using MelnoTec.SME.GUI.Progress;

namespace TorroNix.PropertiesManagement.Models
{
	/// <summary>
	/// Base class for all global properties objects models. Such an object that contains its own
	/// <see cref="PropertiesTabModelBase"/>s. Examples are <see cref="DocumentPropertiesObjectModelBase"/>s and
	/// <see cref="TorroNix.PropertiesManagement.Models.QueryPropertiesObjectModelBase"/>s. 
	/// </summary>
	abstract class PropertiesObjectModelBase : ViewModelBase
	{
		#region Data Members

		#region Constants

		/// <summary>
		/// Shared by every instance that does not override FieldData, so callers must never write
		/// into it; an empty array lets them iterate without a null check.
		/// </summary>
		static MetadataWrapper[] m_emptyFieldData = new MetadataWrapper[0];

		#endregion

		#endregion

		#region Construction

		internal PropertiesObjectModelBase(string id, SystemConnection connection = null)
		{
			// A null id becomes an empty string, so Id is never null after construction.
			this.Id = id ?? string.Empty;
			// The connection may stay null, for example for objects not tied to a connected
			// system.
			this.Connection = connection;
		}

		/// <summary>
		/// item must not be null: its Id and Connection are read before this body runs.
		/// </summary>
		internal PropertiesObjectModelBase(TorroNix.SystemItems.BaseItem item)
			: this(item.Id, item.Connection)
		{
			// Set after the chained constructor, so Id and Connection come from the item, while
			// SystemItem is only assigned here.
			this.SystemItem = item;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Defaults to true; derived objects override it to block saving.
		/// </summary>
		internal virtual bool CanSave
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Empty hook; derived objects override it to load data that is not needed at construction.
		/// </summary>
		internal virtual void LoadAdditionalData() { }

		/// <summary>
		/// The element's path. Note that this might include false names for systems that are not
		/// connected.
		/// </summary>
		public virtual string Path
		{
			get
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// The element's metadata, if existing. Note that this might return metadata for systems that are not
		/// connected.
		/// </summary>
		public virtual MetadataWrapper[] FieldData
		{
			get
			{
				return m_emptyFieldData;
			}
		}

		/// <summary>
		/// Determines if the object has metadata. Use if complexity of <see cref="FieldData"/> is to high
		/// for simple checks.
		/// </summary>
		public virtual bool HasMetadata
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// The item's connection, if any
		/// </summary>
		public virtual SystemConnection Connection
		{
			get;
			set;
		}

		/// <summary>
		/// The <see cref="TorroNix.SystemItems.BaseItem"/> associated with this object, if any.
		/// </summary>
		internal virtual TorroNix.SystemItems.BaseItem SystemItem
		{
			get;
			set;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Applies any changes made to <see cref="DocumentPropertiesObjectModelBase"/> and its mirrored document.
		/// </summary>
		public abstract void SaveChanges(IProgressParentWindow pgWin);

		/// <summary>
		/// Performs a reload of all iformation associated with this object 
		/// </summary>
		public abstract void Reload();

		#endregion

		#region Bindings

		/// <summary>
		/// The element's name. Note that this might return false name for systems that are not
		/// connected.
		/// </summary>
		public abstract string Name
		{
			get;
		}

		/// <summary>
		/// The element's type. Note that this might return false type for systems that are not
		/// connected.
		/// </summary>
		public abstract string Type
		{
			get;
		}

		/// <summary>
		/// The element's id as string
		/// </summary>
		public string Id
		{
			// Stored through the ViewModelBase property bag, so a changed value raises
			// PropertyChanged for bindings.
			get { return this.GetValue<string>(); }
			set { this.SetValue(value); }
		}

		#endregion
	}
}
