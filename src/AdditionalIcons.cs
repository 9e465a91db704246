/*
 * Registers four custom 512×512 icons, loaded from resource image paths, with the shared icon
 * registry, once per process.
 */
using MelnoTec.Common.WPF;

namespace TorroNix
{
    internal class AdditionalIcons
    {
        private static bool registered = false;
        public static void RegisterIcons()
        {
            // The flag is set only after every registration has run, so an exception part-way
            // through leaves it false and a later call retries all four.
            if (!registered)
            {
                IconInfo[] icons = new IconInfo[]
                {
                    new IconInfo("CopyFolderIconCC")
                    {
                        Path = "Resources/AdditionalIcons/CopyFolderIconCC.png", Width = 512, Height = 512
                    },
                    new IconInfo("DmsToggleAuthIcon")
                    {
                        Path = "Resources/AdditionalIcons/DmsToggleAuthIcon.png", Width = 512, Height = 512
                    },
                    new IconInfo("SelectSiteIcon")
                    {
                        Path = "Resources/AdditionalIcons/SelectSiteIcon.png", Width = 512, Height = 512
                    },
                    new IconInfo("SendLinkIcon")
                    {
                        Path = "Resources/AdditionalIcons/SendLinkIcon.png", Width = 512, Height = 512
                    },
                };
                foreach (var ico in icons)
                {
                    Icons.RegisterCustomIcon(ico);
                }
                registered = true;
            }
        }
    }
}
