/*
 * WPF counterpart of the bitmap cache, keeping rendered image sources per size and name. Unlike
 * the bitmap version, an empty or null name yields null and nothing is stored.
 */
using System.Collections.Generic;
using System.Windows.Media;
using MelnoTec.SME.GUI;

namespace TorroNix.FieldManagement.Models
{
	static class SelectionImageSourceCache
	{
		static Dictionary<int, Dictionary<string, ImageSource>> s_CachedImages = new Dictionary<int, Dictionary<string, ImageSource>>();

		internal static ImageSource GetImageSource(string imageName, int imageSize)
		{
			if (imageName == null)
			{
				imageName = string.Empty;
			}

			Dictionary<string, ImageSource> images;
			if (!s_CachedImages.TryGetValue(imageSize, out images))
			{
				images = new Dictionary<string, ImageSource>();
				s_CachedImages.Add(imageSize, images);
			}
			if (images.ContainsKey(imageName))
			{
				return images[imageName];
			}

			ImageSource res = null;
			if (!string.IsNullOrEmpty(imageName))
			{
				try
				{
					res = IconRenderer.RenderIconToImage(imageName, imageSize, imageSize);
				}
				catch
				{
				}
			}

			// Null results are not stored, so empty names and failed renders run through again on
			// each call.
			if (res != null)
			{
				images.Add(imageName, res);
			}
			return res;
		}
	}
}
