/*
 * Extension methods over Microsoft.Win32 registry keys, plus a search that finds an installed
 * program's executable through the machine-wide Uninstall entries. GetRunPathSearchingUninstall
 * gathers the Uninstall subkeys with GetSubKeys, filters them with HasDataContaining, and reads
 * their InstallDate and InstallLocation with GetStringDataFromName. It closes the keys before it
 * checks the resulting file on disk. Keys returned by GetSubKeys belong to the caller, who must
 * close them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Runtime.Serialization;
using System.IO;

namespace BobsMethods
{
    public static class RegistryKeyExtension
    {
        /// <summary>
        /// Creates or opens an subkey with the passed keyPath and access.
        /// </summary>
        /// <param name="parentKey">key which will be search in.</param>
        /// <param name="keyPath">key to search in parent key.</param>
        /// <returns></returns>
        public static RegistryKey CreateOrOpenSubKeyWriteable(this RegistryKey parentKey, string keyPath)
        {
            // CreateSubKey opens an existing subkey instead of failing, and opens it writable, so
            // one call covers both cases.
            return parentKey.CreateSubKey(keyPath);
        }

        /// <summary>
        /// Get the string data associated to some value name on some key.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="valueName"></param>
        /// <returns></returns>
        public static string GetStringDataFromName(this RegistryKey key, string valueName)
        {
            object data = key.GetValue(valueName);
            if(data == null)
            {
                return null;
            }
            // The as cast gives null for non-string data such as a DWORD. That data falls through
            // to the exception, so a null result always means the value is missing.
            string stringData = data as string;
            if (stringData != null)
            {
                return stringData;
            }
            throw new RegistryKeyExtensionException("data associated with valueName '" + valueName + "' is not of type string");
        }

        ///<summary>
        /// Sets the data associated to some value name on some key.
        /// </summary>
        /// <param name="key">Key to be set.</param>
        /// <param name="valueName">name of the value to be set.</param>
        /// <param name="valueData">data to be set on value name.</param>
        public static void SetDataFromName<T>(this RegistryKey key, string valueName, T valueData)
        {
            // SetValue picks the registry kind from the runtime type of valueData, so an int is
            // stored as a DWORD and a string as a String.
            key.SetValue(valueName, valueData);
        }

        public static List<RegistryKey> GetSubKeys(this RegistryKey PreOpenedKey)
        {
            List<RegistryKey> subkeys = new List<RegistryKey>();

            foreach (string subkeyName in PreOpenedKey.GetSubKeyNames())
            {
                // This single-argument OpenSubKey opens the subkey read-only, and each opened key
                // stays open in the returned list.
                RegistryKey key = PreOpenedKey.OpenSubKey(subkeyName);
                subkeys.Add(key);
            }
            return subkeys;
        }

        public static bool HasDataContaining(this RegistryKey key, string pattern)
        {
            foreach (string valueName in key.GetValueNames())
            {
                // Non-string values become null and are skipped. Contains is an ordinal,
                // case-sensitive substring match.
                var data = key.GetValue(valueName) as string;
                if (data != null && data.Contains(pattern))
                {
                    return true;
                }
            }
            return false;
        }

        /// <param name="log">Receives the search's diagnostic notes; may be null.</param>
        public static string GetRunPathSearchingUninstall(string valueDataContains, string exeFileName, Action<string> log = null)
        {
            log?.Invoke("GetRunPathSearchingUninstall");
            List<RegistryKey> subkeys = new List<RegistryKey>();

            // On a 64-bit OS the 32-bit and 64-bit views hold separate Uninstall trees, so both
            // are read and their subkeys are merged.
            var rvs = new List<RegistryView>() { RegistryView.Registry32 };
            if (Environment.Is64BitOperatingSystem)
            {
                rvs.Add(RegistryView.Registry64);
            }

            foreach (var rv in rvs)
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, rv))
                {
                    using (RegistryKey subtree = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        subkeys.AddRange(subtree.GetSubKeys());
                    }
                }
            }

            string subKeyFullPath;
            try
            {
                // Matching keys are sorted by their InstallDate string, with a missing date
                // treated as an empty string. LastOrDefault then picks the key whose date sorts
                // greatest. A non-string InstallDate throws RegistryKeyExtensionException out of
                // this query.
                subKeyFullPath = (from subkey in subkeys
                                  where subkey.HasDataContaining(valueDataContains)
                                  orderby subkey.GetStringDataFromName("InstallDate") ?? ""
                                  select subkey)
                                 .LastOrDefault()?.GetStringDataFromName("InstallLocation");
            }
            finally
            {
                // The finally block closes every collected subkey even when the query throws.
                subkeys.ForEach((subkey) => subkey.Close());
            }

            if (string.IsNullOrEmpty(subKeyFullPath))
            {
                log?.Invoke("Application not found searching registry");
                return null;
            }

            // If exeFileName is a rooted path, Path.Combine returns it unchanged and the
            // InstallLocation is ignored.
            string toComplete = Path.Combine(subKeyFullPath, exeFileName);

            if (!File.Exists(toComplete))
            {
                log?.Invoke("Application not found in path suggested by registry");
                return null;
            }

            return toComplete;
        }
    }

    /// <summary>
    /// The Serializable attribute together with the protected serialization constructor lets this
    /// exception be serialized like the base Exception.
    /// </summary>
    [Serializable]
    public class RegistryKeyExtensionException : Exception
    {
        public RegistryKeyExtensionException(string message) : base(message)
        {
        }

        protected RegistryKeyExtensionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

    }
}
