/*
 * Event data for a select-by-key request whose key, focus flag and values are fixed at
 * construction; Task alone stays settable and is null until assigned.
 */
namespace TorroNix.Dashboard
{
    using System;
    using System.Threading.Tasks;

    public class SelectByKeyAsyncEventArgs : EventArgs
    {
        public SelectByKeyAsyncEventArgs(string key, bool moveFocus, params object[] values)
        {
            Key = key;
            Values = values;
            MoveFocus = moveFocus;
        }

        public string Key {  get; private set; }

        public bool MoveFocus { get; private set; }

        public Task<object[]> Task { get; set; }

        public object[] Values { get; private set; }
    }
}
