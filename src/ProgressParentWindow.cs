/*
 * Bundles a progress status with a parent window so both can be passed on as one object through
 * Progress and Parent.
 */
namespace TorroNix
{
    using System;
    using System.Windows.Forms;
    using MelnoTec.Common;
    using MelnoTec.DMS.ClientPlugin.API;
    using MelnoTec.SME.GUI.Progress;

    internal class ProgressParentWindow : WindowParentWindow, IProgressParentWindow
    {
        private IParentWindow parentWindow;
        private readonly IProgressStatus progress;

        /// <summary>
        /// Both arguments are kept as given, and progress also goes to the base constructor.
        /// </summary>
        public ProgressParentWindow(IProgressStatus progress, IParentWindow parent) : base(progress)
        {
            this.progress = progress;
            this.parentWindow = parent;
        }

        public IProgressStatus Progress => this.progress;

        public IParentWindow Parent => this.parentWindow;
    }
}
