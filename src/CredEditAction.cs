/*
 * Pairs a credential with a short description and an optional long description, as a plain holder
 * with no logic of its own.
 */
using MelnoTec.DMS.Connection.Types;

namespace TorroNix
{
    public class CredEditAction
    {
        private Credential _credential;
        private string _shortDescription;
        private string _longDescription;

        public CredEditAction(Credential cred, string shortDesc, string longDesc)
        {
            Credential = cred;
            ShortDescription = shortDesc;
            LongDescription = longDesc;
        }

        /// <summary>
        /// This form leaves LongDescription null, so code that reads it must handle a missing long
        /// text.
        /// </summary>
        public CredEditAction(Credential cred, string shortDesc)
        {
            Credential = cred;
            ShortDescription = shortDesc;
            LongDescription = null;
        }

        public Credential Credential
        {
            get => _credential;

            set => _credential = value;
        }

        public string ShortDescription
        {
            get => _shortDescription;

            set => _shortDescription = value;
        }

        public string LongDescription
        {
            get => _longDescription;

            set => _longDescription = value;
        }
    }
}
