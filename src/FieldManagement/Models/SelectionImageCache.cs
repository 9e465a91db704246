/*
 * Renders icons by name into System.Drawing bitmaps and keeps them for the life of the process,
 * keyed first by size and then by name. A null name is treated as empty, and an empty name gets a
 * blank bitmap of the requested size, which is cached like any other image.
 */
using System.Collections.Generic;
using System.Drawing;
using MelnoTec.SME.GUI;

namespace TorroNix.FieldManagement.Models
{
	static class SelectionImageCache
	{
		static Dictionary<int, Dictionary<string, Image>> s_CachedImages = new Dictionary<int, Dictionary<string, Image>>();

		internal static Image GetImage(string imageName, int imageSize)
		{
			if (imageName == null)
			{
				imageName = string.Empty;
			}

			Dictionary<string, Image> images;
			if (!s_CachedImages.TryGetValue(imageSize, out images))
			{
				images = new Dictionary<string, Image>();
				s_CachedImages.Add(imageSize, images);
			}
			if (images.ContainsKey(imageName))
			{
				return images[imageName];
			}

			Image res = null;
			if (!string.IsNullOrEmpty(imageName))
			{
				try
				{
					using (var stream = IconRenderer.RenderIconToStream(imageName, imageSize, imageSize))
					{
						using (var loaded = new Bitmap(stream))
						{
							// The bitmap is copied so the cached image no longer depends on the
							// stream, which is disposed as soon as this block ends.
							res = new Bitmap(loaded);
						}
					}
				}
				catch
				{
				}
			}
			else
			{
				//Insert fake image for empty value
				res = new Bitmap(imageSize, imageSize);
			}

			// A failed render returns null and is not cached, so the next call tries again.
			if (res != null)
			{
				images.Add(imageName, res);
			}
			return res;
		}
	}
}
