using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace TorroNix.Config
{
	/// <summary>
	/// The class provides functions to calculate the main colors of an image based on a kMeans algorithm.
	/// </summary>
	class MeanColorCalculator
	{
		/// <summary>
		/// maximum number of pixels to process
		/// </summary>
		public const int MaxPixels = 512 * 512;

		/// <summary>
		/// number of color groups used in the algorithm
		/// </summary>
		public const int NumGroups = 8;

		/// <summary>
		/// minimum number of colors a group needs to be added to the result
		/// </summary>
		public const double MinGroupSize = 0.05;

		// Methods:
		public MeanColorCalculator()
		{

		}

		static ColorSimple[] GetPixels(System.Drawing.Bitmap bitmap)
		{
			var resultBitmap = bitmap;
			// Large images are shrunk evenly on both sides so the pixel count stays at or under
			// MaxPixels. Example: 1000x1000 gives 1000000/262144 ≈ 3.81; the square root is about
			// 1.95, rounded up to 2, so the image becomes 500x500.
			if (bitmap.Width * bitmap.Height > MaxPixels)
			{
				var pixSquareRoot = (int)Math.Ceiling(Math.Sqrt(bitmap.Width * bitmap.Height / (double)MaxPixels));
				resultBitmap = new System.Drawing.Bitmap(bitmap, bitmap.Width / pixSquareRoot, bitmap.Height / pixSquareRoot);
			}

			var pixelFormat = resultBitmap.PixelFormat;
			// Other formats are read as 32bpp ARGB so every pixel is four bytes in B, G, R, A
			// order.
			if (resultBitmap.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppArgb &&
				resultBitmap.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppPArgb &&
				resultBitmap.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppRgb)
			{
				pixelFormat = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
			}

			// The fourth byte is read as alpha only when the format has an alpha channel.
			bool hasTransparency = (pixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppArgb || pixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

			var imageArea = new System.Drawing.Rectangle(0, 0, resultBitmap.Width, resultBitmap.Height);
			var bitmapData = resultBitmap.LockBits(imageArea, System.Drawing.Imaging.ImageLockMode.ReadOnly, pixelFormat);

			// At 32 bits per pixel the stride is width × 4, so stepping by 4 through the whole
			// buffer visits each pixel once.
			var arrayLength = Math.Abs(bitmapData.Stride) * bitmapData.Height;

			var rgbValues = new byte[arrayLength];

			Marshal.Copy(bitmapData.Scan0, rgbValues, 0, arrayLength);

			resultBitmap.UnlockBits(bitmapData);

			var result = new List<ColorSimple>(resultBitmap.Width * resultBitmap.Height);

			// determine the color values of the image
			if (hasTransparency)
			{
				// Pixels with alpha under 64 of 255 are left out, so mostly transparent areas do
				// not pull the colours.
				for (int i = 0; i < arrayLength; i += 4)
				{
					// ignore transparent pixels
					if (rgbValues[i + 3] < 64)
						continue;

					result.Add(new ColorSimple
					{
						R = rgbValues[i + 2],
						G = rgbValues[i + 1],
						B = rgbValues[i],
					});
				}
			}
			else
			{
				for (int i = 0; i < arrayLength; i += 4)
				{
					result.Add(new ColorSimple
					{
						R = rgbValues[i + 2],
						G = rgbValues[i + 1],
						B = rgbValues[i],
					});
				}
			}

			// Only a bitmap created here is disposed; the caller's bitmap is left alone.
			if (bitmap != resultBitmap)
				resultBitmap.Dispose();

			return result.ToArray();
		}

		/// <summary>
		/// Determines the main colors of the given image using a KMeans algorithm
		/// </summary>
		/// <param name="image">image we want to analyse</param>
		public static Color[] CalculateMainColors(System.Drawing.Bitmap image)
		{
			ColorSimple[] pixels = GetPixels(image);

			ClusterGroup[] centroids = new ClusterGroup[NumGroups];

			for (int i = 0; i < NumGroups; i++)
			{
				centroids[i] = new ClusterGroup();
				// Each group gets room for every pixel, since in one pass all pixels can fall into
				// the same group.
				centroids[i].Colors = new ColorSimple[pixels.Length];
			}

			// copy the first color in the main analyse
			centroids[0].Center = pixels.FirstOrDefault();

			// Create the different initial kMeans centers
			for (int c = 1; c < NumGroups; ++c)
			{
				// Farthest-point seeding: each new center is the pixel whose nearest existing
				// center is farthest away, by Manhattan distance in RGB. If no pixel is farther
				// than 0, pixel 0 is used.
				int maxIndex = 0;
				int maxFullDistance = 0;
				for (int j = 1; j < pixels.Length; ++j)
				{
					int minDistance = int.MaxValue;
					ColorSimple color1 = pixels[j];
					for (int k = 0; k < c; ++k)
					{
						ColorSimple color2 = centroids[k].Center;
						int localDif = Math.Abs(color2.R - color1.R) + Math.Abs(color2.G - color1.G) + Math.Abs(color2.B - color1.B);

						if (localDif < minDistance)
						{
							minDistance = localDif;
						}
					}
					// try to find the highest difference between existing centroid colors and the next pixel color
					if (minDistance > maxFullDistance)
					{
						maxFullDistance = minDistance;
						maxIndex = j;
					}
				}
				centroids[c].Center.R = pixels[maxIndex].R;
				centroids[c].Center.G = pixels[maxIndex].G;
				centroids[c].Center.B = pixels[maxIndex].B;
			}

			// move the centers until they no longer change, with a limited number of iterations
			int loopCounter = 0;
			// Stops after 20 passes even if the centers are still moving.
			while (loopCounter++ < 20 && MoveCenters(centroids, pixels))
			{
			}

			List<ClusterGroup> extractedColors = new List<ClusterGroup>();

			// Pass 0 lets nothing through because its limit is 0. Passes 1 to 5 widen the allowed
			// distance of brightness from 0.5 by 0.05 each, up to 0.25. Only groups with more than
			// 5% of the pixels qualify, and within a pass the most saturated come first.
			for (int intensityFactor = 0; intensityFactor < 6; intensityFactor++)
			{
				foreach (var cl in centroids.Where(a => !extractedColors.Contains(a)).OrderByDescending(a => a.GetColor().GetSaturation())
				.Where(q => q.AmountOfPixels > pixels.Length * MinGroupSize && Math.Abs(q.GetColor().GetBrightness() - 0.5) < intensityFactor * MinGroupSize).ToArray())
				{
					extractedColors.Add(cl);
				}
			}
			// add the remaining colors ordered by their group size
			foreach (var cl in centroids.Where(a => !extractedColors.Contains(a)).OrderByDescending(a => a.AmountOfPixels).ToArray())
			{
				extractedColors.Add(cl);
			}

			return extractedColors.Select(a => Color.FromRgb((byte)a.Center.R, (byte)a.Center.G, (byte)a.Center.B)).ToArray();
		}

		/// <summary>
		/// moves the cluster center based on the existing pixel colors
		/// </summary>
		/// <returns>true if at least one center has changed</returns>
		private static bool MoveCenters(ClusterGroup[] centroids, ColorSimple[] colors)
		{
			int colorLength = colors.Length;

			int c = centroids.Length;
			foreach (var centroid in centroids)
			{
				// reset the amount of pixels where this centroid is the closest distance
				centroid.AmountOfPixels = 0;
			}

			for (int i = 0; i < colorLength; ++i)
			{
				var currentPixel = colors[i];
				ClusterGroup currentCluster = null;
				int minDistance = int.MaxValue;

				for (int j = 0; j < c; ++j)
				{
					ClusterGroup cur = centroids[j];
					var centerCol = cur.Center;
					int curDist = Math.Abs(currentPixel.R - centerCol.R) + Math.Abs(currentPixel.G - centerCol.G) + Math.Abs(currentPixel.B - centerCol.B);
					if (curDist < minDistance)
					{
						minDistance = curDist;
						currentCluster = cur;
					}
				}
				// Ties go to the lower-index center because the comparison is strictly less-than.
				currentCluster.Colors[currentCluster.AmountOfPixels++] = currentPixel;
			}

			var changedCentroid = false;
			foreach (var cl in centroids)
			{
				var clusterLength = cl.AmountOfPixels;
				// An empty group keeps its old center.
				if (clusterLength == 0) continue;

				var color = cl.Center;
				long meanR = 0, meanG = 0, meanB = 0;

				for (int i = 0; i < clusterLength; ++i)
				{
					var localColor = cl.Colors[i];
					meanR += localColor.R;
					meanG += localColor.G;
					meanB += localColor.B;
				}
				// Integer division rounds down, e.g. R values 10 and 13 give a mean of 11, so
				// centers can settle and the loop can end.
				meanR /= clusterLength;
				meanG /= clusterLength;
				meanB /= clusterLength;

				// if the new color center differs from the old one, replace it
				if ((meanR != color.R) || (meanG != color.G) || (meanB != color.B))
				{
					cl.Center.R = (int)meanR;
					cl.Center.G = (int)meanG;
					cl.Center.B = (int)meanB;

					changedCentroid = true;
				}
			}
			return changedCentroid;
		}

		/// <summary>
		/// simple data type to hold the key information of an color
		/// </summary>
		private class ColorSimple
		{
			public int R;

			public int G;

			public int B;
		}

		private class ClusterGroup
		{
			public ColorSimple[] Colors;

			public int AmountOfPixels;

			public ColorSimple Center = new ColorSimple();

			public System.Drawing.Color GetColor()
			{
				return System.Drawing.Color.FromArgb(Center.R, Center.G, Center.B);
			}
		}
	}
}
