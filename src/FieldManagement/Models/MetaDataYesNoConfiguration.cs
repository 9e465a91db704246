/*
 * Edits the pair of images shown for a yes/no metadata field, stored as a SelectionConfiguration
 * in XML. The constructor pairs each stored value with the image at the same index, keeps only the
 * entries for "Yes" and "No", and records the starting names for HasChanges. SelectYes and
 * SelectNo open an icon picker through the parent window and store the chosen name. GetConfig
 * always writes exactly two values, Yes then No, with image-only display, custom sort order and no
 * custom values allowed.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.SME.GUI.Models;
using MelnoTec.SME.GUI.Views;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

namespace TorroNix.FieldManagement.Models
{
	class MetaDataYesNoConfiguration : ViewModelBase, IConfigModel
	{
		private IParentWindow m_ParentWindow;

		private string m_InitialImageNameYes;
		private string m_InitialImageNameNo;

		public MetaDataYesNoConfiguration(IParentWindow parentWindow, bool isReadOnly, string config)
		{
			IsReadOnly = isReadOnly;
			m_ParentWindow = parentWindow;
			if (!string.IsNullOrEmpty(config))
			{
				try
				{
					XmlSerializer xmlSerializer = new XmlSerializer(typeof(SelectionConfiguration));
					var item = (SelectionConfiguration)xmlSerializer.Deserialize(new StringReader(config));

					if (item != null)
					{
						// A config without a Values array ends in the catch below, leaving both
						// names to be set to empty.
						for (int i = 0; i < item.Values.Length; i++)
						{
							string value = item.Values[i];
							string imageName = null;
							// When Images is shorter than Values, the value gets no image here and
							// ends up as an empty string.
							if (item.Images != null && item.Images.Length > i)
							{
								imageName = item.Images[i];
							}
							// Values other than "Yes" and "No" are skipped; if one appears twice,
							// the later image wins.
							switch (value)
							{
								case "No":
									ImageNameNo = imageName;
									break;
								case "Yes":
									ImageNameYes = imageName;
									break;
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logging.WriteException(ex);
				}
			}
			// Names are normalized from null to empty so that IsValid, HasChanges and GetConfig
			// only ever compare strings.
			if (ImageNameNo == null)
			{
				ImageNameNo = string.Empty;
			}
			if (ImageNameYes == null)
			{
				ImageNameYes = string.Empty;
			}

			m_InitialImageNameNo = ImageNameNo;
			m_InitialImageNameYes = ImageNameYes;
		}

		public string GetConfig()
		{
			try
			{
				var xmlSerializer = new XmlSerializer(typeof(SelectionConfiguration));
				var config = new SelectionConfiguration();
				config.AllowCustom = false;
				config.SortOrder = ValueSortOrder.Custom;
				config.DisplayMode = DisplayMode.ImageOnly;
				config.Values = new string[] { "Yes", "No" };
				config.Images = new string[config.Values.Length];
				// Images[0] and Images[1] line up with "Yes" and "No" in Values.
				config.Images[0] = ImageNameYes;
				config.Images[1] = ImageNameNo;
				StringWriter sw = new StringWriter();
				xmlSerializer.Serialize(sw, config);
				return sw.ToString();
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
			}
			return string.Empty;
		}

		public string ImageNameYes
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		public string ImageNameNo
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		public bool IsReadOnly
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool IsValid
		{
			get
			{
				// At least one side needs an image, and the two must differ: "a"/"" is valid,
				// while "a"/"a" and ""/"" are not.
				if (string.IsNullOrEmpty(ImageNameYes) && string.IsNullOrEmpty(ImageNameNo))
				{
					return false;
				}
				return ImageNameNo != ImageNameYes;
			}
		}

		public bool HasChanges
		{
			get { return m_InitialImageNameYes != ImageNameYes || m_InitialImageNameNo != ImageNameNo; }
		}

		public int DefaultHeight
		{
			get { return 120; }
		}

		[Command]
		public void SelectYes()
		{
			ShowImageSelection(true);
		}

		public bool CanSelectYes()
		{
			return !IsReadOnly;
		}

		[Command]
		public void SelectNo()
		{
			ShowImageSelection(false);
		}

		public bool CanSelectNo()
		{
			return !IsReadOnly;
		}

		private void ShowImageSelection(bool isYes)
		{
			IconNameSelection iconSelection = new IconNameSelection();
			// The picker receives the image name currently set for the side being edited.
			IconNameSelectionModel iconSelectionModel = new IconNameSelectionModel(isYes ? ImageNameYes : ImageNameNo, iconSelection, true);
			iconSelectionModel.WithNameEditor = false;
			iconSelection.DataContext = iconSelectionModel;
			if (m_ParentWindow.HostDialog(iconSelection) == true)
			{
				// A null selection is stored as an empty string, which clears that side's image.
				var imageIconName = iconSelectionModel.SelectedIconName ?? string.Empty;
				if (isYes)
				{
					ImageNameYes = imageIconName;
				}
				else
				{
					ImageNameNo = imageIconName;
				}
			}
		}
	}
}
