/*
 * Keeps one settings object of type T in step with a JSON file. The constructor stores the path
 * and loads at once. Load deserializes the file, or falls back to a new T made by its
 * parameterless constructor when there is no file, parsing fails or the file holds "null". Save
 * writes the object back as indented JSON. Read and write errors are logged, not thrown.
 */
using MelnoTec.Common;
using Newtonsoft.Json;
using System;
using System.IO;

namespace TorroNix.Config
{
    internal class JsonConfig<T> : JsonConfig
    {
        private string m_ConfigFile;
        private T m_instance;

        public JsonConfig(string fileName)
        {
            m_ConfigFile = fileName;
            Load();
        }

        internal T Instance => m_instance;
        internal override Object ObjInstance => Instance;

        internal override void Load()
        {
            if (File.Exists(m_ConfigFile))
            {
                try
                {
                    m_instance = JsonConvert.DeserializeObject<T>(File.ReadAllText(m_ConfigFile));
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
            }
            // On a reload, a missing or unparsable file leaves the previous instance in place
            // rather than resetting it.
            if (m_instance == null)
            {
                var type = typeof(T);
                m_instance = (T)Activator.CreateInstance(type);
            }
        }

        internal override void Save()
        {
            try
            {
                File.WriteAllText(m_ConfigFile, JsonConvert.SerializeObject(m_instance, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }
    }
}
