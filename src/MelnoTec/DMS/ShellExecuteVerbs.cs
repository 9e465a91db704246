/*
 * Returns the lower-cased names of shell verbs registered for a file's extension, cached per
 * extension in a static dictionary. GetVerbsForFile handles the cache and AssocGetPerceivedType
 * does the lookup. The lookup first asks the shell for the association key through the shlwapi
 * AssocQueryKey call and reads the subkeys under the resource 7159 name. If that fails or throws,
 * it reads HKEY_CLASSES_ROOT directly and merges verbs from several keys into one set.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace MelnoTec.DMS
{
    internal partial class ShellExecuteVerbs
    {
        [DllImport("shlwapi.dll", SetLastError = false)]
        private static extern Int32 AssocQueryKey(AssocF flags, Assoc key, string extension, string progID, out IntPtr hkeyOut);

        /// <summary>
        /// Maps the extension, as returned by Path.GetExtension with its leading dot and case kept,
        /// to its verb set. Callers get the cached set itself, so changing it changes later results
        /// for that extension.
        /// </summary>
        private static Dictionary<string, HashSet<string>> extensionDictionary = new Dictionary<string, HashSet<string>>();        

        public static HashSet<string> GetVerbsForFile(string filename)
        {
            var extension = Path.GetExtension(filename);
            // A name with no extension gets a fresh empty set, which is not cached.
            if(string.IsNullOrEmpty(extension))
            {
                return new HashSet<string>();
            }

            if(extensionDictionary.ContainsKey(extension))
            {                
                return extensionDictionary[extension];                
            }

            // The result is cached even when empty, so a failed lookup is not repeated for that
            // extension.
            var associations = AssocGetPerceivedType(extension);            

            extensionDictionary[extension] = associations;
            return associations;
        }
        
        private static HashSet<string> AssocGetPerceivedType(string extension)
        {
            HashSet<string> result = new HashSet<string>();
            try
            {
                IntPtr phKeyAssoc;
                int num = AssocQueryKey(AssocF.OpenByExeName, Assoc.Command, extension, null, out phKeyAssoc);
                // AssocQueryKey returns an HRESULT, and 0 means success. The handle is wrapped
                // with ownership so SafeRegistryHandle releases it. A missing verb subkey makes
                // GetSubKeyNames throw on null, and the catch below sends control to the direct
                // registry lookup.
                if (num == 0)
                {
                    SafeRegistryHandle registryHandle = new SafeRegistryHandle(phKeyAssoc, true);
                    RegistryKey key = RegistryKey.FromHandle(registryHandle);
                    var subkeys = key.OpenSubKey(WD.Resources.Get(7159)).GetSubKeyNames();
                    foreach(var entry in subkeys)
                    {
                        result.Add(entry.ToLower());
                    }
                    return result;
                }
            }
            catch
            {
                // ignore all exceptions because the AssocF.OpenByExeName flag seems to be weird
            }

            // if the ShlAssocQueryKey has failed, use this described implementation: http://msdn.microsoft.com/en-us/library/cc144100(VS.85).aspx
            try
            {
                // Verbs are merged from the extension's own subkey, the class named by its default
                // value, and keys built from resource 7168 with either the extension or its
                // resource 7180 value; duplicates collapse in the set. An absent extension key
                // returns the empty set, and an exception keeps whatever was gathered so far.
                RegistryKey classesRoot = Registry.ClassesRoot;
                RegistryKey extensionRootKey = classesRoot.OpenSubKey(extension);
                if (extensionRootKey == null)
                {
                    return result;
                }

                RegistryKey key = extensionRootKey.OpenSubKey(WD.Resources.Get(7159));
                if (key != null)
                {
                    foreach (var entry in key.GetSubKeyNames())
                    {
                        result.Add(entry.ToLower());
                    }
                }

                var str = extensionRootKey.GetValue(string.Empty, string.Empty).ToString();
                if (!string.IsNullOrEmpty(str))
                {
                    key = classesRoot.OpenSubKey(str + WD.Resources.Get(7164));
                    if (key != null)
                    {
                        foreach (var entry in key.GetSubKeyNames())
                        {
                            result.Add(entry.ToLower());
                        }
                    }
                }

                key = classesRoot.OpenSubKey(WD.Resources.Get(7168) + extension + WD.Resources.Get(7164));
                if (key != null)
                {
                    foreach(var entry in key.GetSubKeyNames())
                    {
                        result.Add(entry.ToLower());
                    }
                }

                str = extensionRootKey.GetValue(WD.Resources.Get(7180), string.Empty).ToString();
                if (!string.IsNullOrEmpty(str))
                {
                    key = classesRoot.OpenSubKey(WD.Resources.Get(7168) + str + WD.Resources.Get(7164));
                    if (key != null)
                    {
                        foreach(var entry in key.GetSubKeyNames())
                        {
                            result.Add(entry.ToLower());
                        }
                    }
                }
            }
            catch (Exception)
            {
                /* Ignore all exceptions for each verb because the operation should be seen as broken */
            }

            return result;
        }
    }
}
