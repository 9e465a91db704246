/*
 * Pairs a display name with a DisplayMode value.
 */
namespace TorroNix.FieldManagement.Models
{
    public class AvailableDisplayMode
    {
        public string Name
        {
            get;
            set;
        }

        public DisplayMode DisplayMode
        {
            get;
            set;
        }
    }
}
