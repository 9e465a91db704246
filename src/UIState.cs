using System;
using System.Collections.Concurrent;
using System.Runtime.Serialization;
using System.Threading;
using MelnoTec.Common;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;

namespace TorroNix
{
    [Serializable]
    public class UIState
    {
        public SerializableDictionary<string, int> IntParameters = new SerializableDictionary<string, int>();
        public SerializableDictionary<string, string> StringParameters = new SerializableDictionary<string, string>();

        /// <summary>
        /// Fields missing from older serialized data come back null; recreating the collections
        /// keeps callers from getting NullReferenceExceptions.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            if (this.IntParameters == null)
            {
                //Class has changed, so initialize collections to fix NullReferenceExceptions when using MergeState
                this.IntParameters = new SerializableDictionary<string, int>();
            }
            if (this.StringParameters == null)
            {
                //Class has changed, so initialize collections to fix NullReferenceExceptions when using MergeState
                this.StringParameters = new SerializableDictionary<string, string>();
            }
        }
    }
}
