using System.Linq;

namespace TorroNix
{
    class MetadataInput
    {
        /// <summary>
        /// Metadatenfeld
        /// </summary>
        public MetadataField Field;

        /// <summary>
        /// Optional and Continue here are plain fields, not tied to any flags value.
        /// </summary>
        public bool Optional = false;

        /// <summary>
        /// Das Metadatenfeld wird nicht weiter genutzt.
        /// </summary>
        public bool Deleted = false;

        /// <summary>
        /// Das Metadatenfeld wird für Archivstufe genutzt.
        /// </summary>
        public bool ArchiveMode = false;

        /// <summary>
        /// Das Metadatenfeld ist read only.
        /// </summary>
        public bool ReadOnly = false;

        /// <summary>
        /// Daten pro Datei
        /// </summary>
        public string[] MultiData = new string[] { string.Empty };

        public bool Continue = true;

        public MetadataInput()
        {
        }

        /// <summary>
        /// bei uniq Daten, sonst leer
        /// </summary>
        public string Data
        {
            // Returns the shared value only when every entry matches; mixed per-file values read
            // as empty. Example: {"a","a"} gives "a", {"a","b"} gives "".
            get { return this.Uniq ? this.MultiData[0] : string.Empty; }
            set
            {
                // Writing Data overwrites every per-file entry, so mixed values are lost; the
                // array length stays the same.
                for (int iI = 0; iI < this.MultiData.Length; ++iI)
                {
                    this.MultiData[iI] = value;
                }
            }
        }

        /// <summary>
        /// An empty MultiData counts as uniform, because All is true on no elements, but Data would
        /// then fail on index 0.
        /// </summary>
        public bool Uniq => this.MultiData.All(entry => entry == this.MultiData[0]);
    }
}
