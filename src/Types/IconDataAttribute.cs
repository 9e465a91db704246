// Marks a system item class with the name of its icon.
using System;

namespace TorroNix.Types
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal sealed class IconDataAttribute : Attribute
    {
        public string name;
    }
}
