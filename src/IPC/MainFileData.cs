using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
    /// <summary>
    /// Extension of FileData, adds field data and sub files
    /// </summary>
    [DataContract(Namespace = @"http://schemas.melnotec.com/TelneTec/")]
    public class MainFileData : FileData
    {
        /// <summary>
        /// List of the field data which can be specified by the caller
        /// </summary>
        [DataMember]
        public KeyValueStrStr[] FieldData;

        /// <summary>
        /// Sub files
        /// </summary>
        [DataMember]
        public FileData[] SubFiles;

        /// <summary>
        /// If set to true, this file will be checked out after it is saved
        /// </summary>
        [DataMember]
        public bool CreateCheckout;
    }
}
