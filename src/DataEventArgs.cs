/*
 * Generic event data that wraps one value of type T, fixed at construction and exposed through the
 * read-only Data property.
 */
namespace TorroNix
{
    using System;

    public class DataEventArgs<T> : EventArgs
    {
        private readonly T _data;

        public DataEventArgs(T data)
        {
            _data = data;
        }

        /// <summary>Gets the data.</summary>
        public T Data
        {
            get
            {
                return _data;
            }
        }
    }
}
