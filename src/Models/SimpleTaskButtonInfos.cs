/*
 * Plain data holder for an info button's content: an image or icon name, three text parts, extra
 * sub-text lines, and a fixed image size and margin.
 */
using MelnoTec.Common.WPF.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ScanGui.Icons;

namespace TorroNix.Models
{
	public class SimpleTaskButtonInfos
    {
        public SimpleTaskButtonInfos()
        {
        }

        /// <summary>
        /// The list is get-only, so add lines to it rather than replacing it.
        /// </summary>
        public IList<string> SubTextLines { get; } = new List<String>();

        public int ImageSize { get { return 48; } }
        public Thickness ImageMargin { get { return new Thickness(6, 12, 6, 6); } }

        public ImageSource Image { get; set; }

        public string IconName { get; set; }

        public string BoldText { get; set; }

        public string NormalText { get; set; }

        public string ColoredText { get; set; }
    }
}
