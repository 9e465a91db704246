/*
 * Event data for a select-by-key request; unlike the async variant, values must be passed as an
 * array rather than as params arguments.
 */
namespace TorroNix.Dashboard
{
    using System;

    public class SelectByKeyEventArgs : EventArgs
    {
        public SelectByKeyEventArgs(string key, bool moveFocus, object[] values)
        {
            Key = key;
            Values = values;
            MoveFocus = moveFocus;
        }

        public string Key {  get; private set; }

        public bool MoveFocus { get; private set; }

        public object[] Values { get; private set; }
    }
}
