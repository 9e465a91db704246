using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Editors.Settings;
using System.Linq;

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Since the DevExpress XAML-based SpinEdits do not support to be databound to value types,
    /// we use a trick here, as suggested in the DevExpress documentation: We derive from the
    /// <see cref="SpinEditSettings"/> class and set up their value type in the <see cref="AssignToEditCore(IBaseEdit)"/> member.
    /// Bind your value of a property of a model class (which only contains a value type) to the edit instance of class
    /// <see cref="IntSpinEditSettings"/>, so that the row must only be created once but is valid for many objects
    /// which are selected alternating in the grid, for example.
    /// </summary>
    public class IntSpinEditSettings : SpinEditSettings
    {
        public IntSpinEditSettings() : base() { }
        /// <summary>
        /// The base settings are applied first; then a SpinEdit is set to produce int values, so
        /// bound int properties receive int rather than decimal.
        /// </summary>
        protected override void AssignToEditCore(IBaseEdit edit)
        {
            base.AssignToEditCore(edit);
            // Other edit types keep the value type the base gives them.
            if (edit is SpinEdit)
            {
                (edit as SpinEdit).EditValueType = typeof(int);
            }
        }
    }
}
