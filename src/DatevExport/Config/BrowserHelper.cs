/*
 * Holds two settings for an IWebViewBrowserHelper: a factory that yields the parent window, and a
 * flag saying whether cookies are deleted. Both are set in the constructor and can be replaced
 * later through their properties. Nothing here calls the factory or checks it, so it is kept
 * exactly as given, null included.
 */
namespace TorroNix.DatevExport.Config
{
    using System;

    using TorroNix;

    using MelnoTec.DMS.ClientPlugin.API;

    internal class BrowserHelper : IWebViewBrowserHelper
    {
        private Func<IParentWindow> _helperService;
        private bool _deleteCookies;

        public BrowserHelper(Func<IParentWindow> helperService, bool deleteCookies)
        {
            HelperService = helperService;
            DeleteCookies = deleteCookies;
        }

        public Func<IParentWindow> HelperService
        {
            get
            {
                return _helperService;
            }

            set
            {
                _helperService = value;
            }
        }

        public bool DeleteCookies
        {
            get
            {
                return _deleteCookies;
            }

            set
            {
                _deleteCookies = value;
            }
        }
    }
}
