/*
 * Code-behind for a XAML user control. The constructor only builds the controls declared in the
 * markup, so all layout and content live in the XAML.
 */
namespace TorroNix
{
    using System.Windows.Controls;

    /// <summary>
    /// Der Splashscreen
    /// </summary>
    public partial class SplashScreenLoad : UserControl
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SplashScreenLoad"/> class. 
        /// </summary>
        public SplashScreenLoad()
        {
            // Must run first, before anything uses the named elements from the markup.
            this.InitializeComponent();
        }

        #endregion
    }
}
