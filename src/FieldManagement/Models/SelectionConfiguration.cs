/*
 * SelectionConfiguration is the serialized form of a selection field, with parallel arrays in
 * which Images[i] belongs to Values[i], plus sort, display and custom-value settings. The
 * extension methods turn those pairs into value-to-image lookups at 16 pixels. One returns
 * System.Drawing images and the other WPF image sources, each fetched through its own cache class.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Media;

namespace TorroNix.FieldManagement.Models
{
	public class SelectionConfiguration
	{
		public string[] Images;
		public string[] Values;
		public bool AllowCustom;
		public ValueSortOrder SortOrder;
		public DisplayMode DisplayMode;
	}

	public static class SelectionConfigurationExtensions
	{
		public const int ImageSize = 16;

		public static IDictionary<string, Image> CreateImageDirectory(this SelectionConfiguration config)
		{
			var result = new Dictionary<string, Image>();
			// If either array is missing, the result is an empty dictionary.
			if (config.Values != null && config.Images != null)
			{
				for (int i = 0; i < config.Values.Length; i++)
				{
					//Raise once
					if (!result.ContainsKey(config.Values[i]))
					{
						// Values beyond the end of Images get no entry. A failed render maps the
						// value to null.
						if (config.Images.Length > i)
						{
							result.Add(config.Values[i], SelectionImageCache.GetImage(config.Images[i], ImageSize));
						}
					}
				}
			}

			return result;
		}

		public static IDictionary<string, ImageSource> CreateImageSourceDirectory(this SelectionConfiguration config)
		{
			var result = new Dictionary<string, ImageSource>();
			if (config.Values != null && config.Images != null)
			{
				for (int i = 0; i < config.Values.Length; i++)
				{
					//Raise once
					if (!result.ContainsKey(config.Values[i]))
					{
						// Same pairing rules as above; an empty image name yields a null source
						// here.
						if (config.Images.Length > i)
						{
							result.Add(config.Values[i], SelectionImageSourceCache.GetImageSource(config.Images[i], ImageSize));
						}
					}
				}
			}

			return result;
		}
	}
}
