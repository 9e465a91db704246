// Marks a member whose text is translated (Loc) or deliberately left untranslated (LocIgnore).
using System;

namespace TorroNix.Types
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Field)]
    internal sealed class LocAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Field)]
    internal sealed class LocIgnoreAttribute : Attribute
    {
    }
}
