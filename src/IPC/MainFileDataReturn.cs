using System.Runtime.Serialization;

namespace TorroNix.IPC
{
    /// <summary>
    /// Extension of FileDataReturn, adds sub files and checkout file
    /// </summary>
    [DataContract(Namespace = @"http://schemas.melnotec.com/TelneTec/")]
    public class MainFileDataReturn : FileDataReturn
    {
        /// <summary>
        /// Sub files
        /// </summary>
        [DataMember]
        public FileDataReturn[] SubFiles;

        /// <summary>
        /// Path to the checkout of the file (this file should be overwritten)
        /// </summary>
        [DataMember]
        public string CheckoutFile;
    }
}
