using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;

using TorroNix.FieldManagement.Models;

namespace TorroNix.PropertiesManagement.Models.Editors
{
	/// <summary>
	/// Provides a <see cref="MetadataWrapper"/> subclass for the display of multiple selectable values.
	/// </summary>
	/// <remarks>
	/// The resulting display value needs to be set manually - no combining object is created implicitly.
	/// There is no default supplied for the field data as a manual assignment of the initialized collection
	/// of allowed values overrides instead.
	/// </remarks>
	class SelectionMetadataWrapper : MetadataWrapper
	{
		protected SelectionConfiguration Config;

		#region constructor

		/// <summary>
		/// <see cref="MetadataWrapper"/> constructor
		/// </summary>
		internal SelectionMetadataWrapper(string fileId, MetaField field, string data, bool isReadOnly) :
			base(fileId, field, data, isReadOnly)
		{
			// Reset first, so a failed or read-only setup leaves no items from an earlier load.
			AvailableItems = null; // to avoid mixing up with modified data on reload
			if (!IsReadOnly)
			{
				try
				{
					XmlSerializer serializer = new XmlSerializer(typeof(SelectionConfiguration));
					Config = (SelectionConfiguration)serializer.Deserialize(
						new StringReader(Field.Config));
				}
				catch (Exception ex)
				{
					Logging.WriteException(ex);
					HasErrors = true;
					// Invalid configuration XML leaves Config, icons and items unset and skips
					// LoadFieldData.
					return;
				}

				ShowIcons = Config.DisplayMode != DisplayMode.None;

				AllowCustomItem = Config.AllowCustom;

				Dictionary<string, string> icons = new Dictionary<string, string>();
				List<string> availableItems = new List<string>();
				if (Config.Values == null || !Config.Values.Any())
				{ // configuration error, if custom values are not allowed field will be marked read only
					if (!AllowCustomItem)
					{
						// Without configured values and without custom entry there is nothing to
						// pick, so the field is locked.
						IsReadOnly = true;
					}
				}
				else
				{ // configuration has values; extract to relation and sort or drop accordingly as needed
					for (int itemCounter = 0; itemCounter < Config.Values.Length; itemCounter++)
					{
						// A repeated value keeps its first occurrence and first icon; later
						// duplicates are skipped.
						if (!icons.ContainsKey(Config.Values[itemCounter]))
						{
							// Images are matched to values by index; values beyond the end of the
							// image array get no icon.
							if (Config.Images != null && Config.Images.Length > itemCounter)
							{
								icons.Add(Config.Values[itemCounter], Config.Images[itemCounter]);
							}
							availableItems.Add(Config.Values[itemCounter]);
						}
					}

					if (Config.SortOrder != ValueSortOrder.None)
					{
						ItemComparer comparer = new ItemComparer(Config.SortOrder == ValueSortOrder.Natural);
						availableItems.Sort((a, b) => comparer.Compare(a, b));
					}
				}
				AssignedIcons = icons;
				AvailableItems = new ObservableCollection<string>(availableItems);

				// Runs only in the editable branch, so read-only wrappers never load their field
				// data here.
				LoadFieldData(); // HACK: the field data is initialized here instead of in FieldModel, because it will evaluate wrong otherwise
			}
		}

		#endregion

		#region public properties

		/// <summary>
		/// indicates whether icons can be displayed in GUI
		/// </summary>
		public bool ShowIcons { get; private set; }

		/// <summary>
		/// indicates whether custom values are allowed
		/// </summary>
		public bool AllowCustomItem { get; private set; }

		/// <summary>
		/// the dictionary with the icons per value item
		/// </summary>
		public Dictionary<string, string> AssignedIcons { get; private set; }

		/// <summary>
		/// the list of allowed values
		/// </summary>
		public ObservableCollection<string> AvailableItems
		{
			get { return GetValue<ObservableCollection<string>>(); }
			set { SetValue(value); }
		}

		#endregion

		#region SelectionMetadataWrapper members

		protected override void CheckCurrentData()
		{
			// make sure the read data is valid (read-only wrappers load no items to check against)
			if (!IsReadOnly && AvailableItems?.Contains(DisplayData) != true && !AllowCustomItem)
			{ // set invalid value to empty and remove original value
				HasInvalidFieldData = true;
				DisplayData = null;
				InitialDisplayData = null;
			}
			else
			{
				HasInvalidFieldData = false;
			}
		}

		#endregion
		#region public commands

		/// <summary>
		/// <see cref="ClearInt"/>
		/// </summary>
		[DevExpress.Mvvm.DataAnnotations.Command]
		public void Clear()
		{ // HACK: this is is rather a workaround than an actual solution because the wrapper is created for each interaction seperately without RemoveData implemented
			ClearInt();
		}

		/// <summary>
		/// <see cref="PopupOpeningInt(DevExpress.Xpf.Editors.OpenPopupEventArgs)"/>
		/// </summary>
		[DevExpress.Mvvm.DataAnnotations.Command]
		public void PopupOpening(DevExpress.Xpf.Editors.OpenPopupEventArgs args)
		{
			PopupOpeningInt(args);
		}

		/// <summary>
		/// <see cref="PopupClosingInt(DevExpress.Xpf.Editors.ClosingPopupEventArgs)"/>
		/// </summary>
		[DevExpress.Mvvm.DataAnnotations.Command]
		public void PopupClosing(DevExpress.Xpf.Editors.ClosingPopupEventArgs args)
		{
			PopupClosingInt(args);
		}

		/// <summary>
		/// <see cref="PopupClosedInt(DevExpress.Xpf.Editors.ClosePopupEventArgs)"/>
		/// </summary>
		[DevExpress.Mvvm.DataAnnotations.Command]
		public void PopupClosed(DevExpress.Xpf.Editors.ClosePopupEventArgs args)
		{
			PopupClosedInt(args);
		}

		#endregion

		#region protected methods

		/// <summary>
		/// clears the stored data
		/// </summary>
		protected virtual void ClearInt()
		{
			DisplayData = null;
		}

		/// <summary>
		/// executes a popup opening event, when a Metadatafield is of selection type
		/// </summary>
		protected virtual void PopupOpeningInt(DevExpress.Xpf.Editors.OpenPopupEventArgs args)
		{
			// The popup cannot open when the field is read only, including when it was locked for
			// lack of configured values.
			args.Cancel = IsReadOnly;
		}

		/// <summary>
		/// executes a popup closing event, when a Metadatafield is of selection type
		/// </summary>
		protected virtual void PopupClosingInt(DevExpress.Xpf.Editors.ClosingPopupEventArgs args)
		{
		}

		/// <summary>
		/// executes a popup closed event, when a Metadatafield is of selection type
		/// </summary>
		protected virtual void PopupClosedInt(DevExpress.Xpf.Editors.ClosePopupEventArgs args)
		{
		}

		#endregion
	}
}
