/*
 * Abstract contract for loading, saving and exposing an underlying configuration object.
 */
using MelnoTec.Common;
using Newtonsoft.Json;

namespace TorroNix.Config
{
    internal abstract class JsonConfig
    {
        internal abstract void Load();
        internal abstract void Save();
        internal abstract object ObjInstance { get; }
    }
}
