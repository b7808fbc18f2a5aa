using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Win32;

namespace BraraTix.HuntleighInterface
{
    public static class RegistryKeyExtension
    {
        public static RegistryKey CreateOrOpenSubKeyWriteable(this RegistryKey parentKey, string keyPath)
        {
            RegistryKey deviceKey = parentKey.CreateSubKey(keyPath);
            return deviceKey;
        }

        public static string GetStringDataFromName(this RegistryKey key, string valueName)
        {
            object oValue = key.GetValue(valueName);
            if (oValue == null)
                return null;
            // Only REG_SZ-style string data passes; numbers or binary values throw rather than
            // return null.
            string sValue = oValue as string;
            if (sValue != null) 
                return sValue;
            else throw new RegistryKeyExtensionException("data associated with valueName '" + valueName + "' is not of type string");
        }

        public static void SetDataFromName<T>(this RegistryKey key, string valueName, T valueData)
        {
            key.SetValue(valueName, valueData);
        }

        public static List<RegistryKey> GetSubKeys(this RegistryKey PreOpenedKey)
        {
            List<RegistryKey> keys = new List<RegistryKey>();

            foreach ( string name in PreOpenedKey.GetSubKeyNames())
            {
                // Opened read-only; the caller owns the returned keys and must close each one.
                RegistryKey subKey = PreOpenedKey.OpenSubKey(name);
                keys.Add(subKey);
            }
            return keys;
        }

        public static bool HasDataContaining(this RegistryKey key, string pattern)
        {
            foreach (string name in key.GetValueNames())
            {
                // Non-string values are skipped, and the match is an ordinal, case-sensitive
                // substring test.
                var value = key.GetValue(name) as string;
                if (value != null && value.Contains(pattern))
                    return true;
            }
            return false;
        }

        public static String GetRunPathSearchingUninstall(string valueDataContains, string exeFileName)
        {
            Diagnostic.Log("GetRunPathSearchingUninstall");

            List<RegistryKey> uninstallKeys = new List<RegistryKey>();
            // The 32-bit view is always searched; the 64-bit view is added only on a 64-bit OS, so
            // both uninstall trees are scanned there.
            List<RegistryView> views = new List<RegistryView> { RegistryView.Registry32 };
            if (Environment.Is64BitOperatingSystem)
            {
                views.Add(RegistryView.Registry64);
            }
          
            //searches for the registry sub keys related to this product.
            const string uninstallRegisty = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            foreach (var view in views)
            {
                using (RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    // Throws a NullReferenceException at the next line if the Uninstall key is
                    // absent in a view.
                    using (RegistryKey key = registryKey.OpenSubKey(uninstallRegisty))
                    {
                        uninstallKeys.AddRange(key.GetSubKeys());
                    }
                }
            }

            var matchingSubKey =
                uninstallKeys

                    .Where((subkey) =>
                    {
                        return subkey.HasDataContaining(valueDataContains);
                    })

                    .OrderBy((subkey) =>
                    {
                        // InstallDate is compared as text, so the newest install sorts last only
                        // when dates share one fixed-width format; a missing date becomes "" and
                        // sorts first, and LastOrDefault picks the last match.
                        return subkey.GetStringDataFromName("InstallDate") ?? "";
                    })

                    .LastOrDefault();

            // Null when nothing matched, which then takes the not-found path below.
            string runDir = matchingSubKey?.GetStringDataFromName("InstallLocation");

            //clean up 
            uninstallKeys.ForEach((subkey) => { subkey.Close(); });


            if (string.IsNullOrEmpty(runDir))
            {
                Diagnostic.Log("Application not found searching registry");
                return null;
            }

            string appexe = System.IO.Path.Combine(runDir, exeFileName);

            // A registry hit is not trusted on its own: the executable must exist at that
            // location, otherwise null is returned.
            if (!System.IO.File.Exists(appexe))
            {
                Diagnostic.Log("Application not found in path suggested by registry"); 
                return null;
            }
            return appexe;
        }
    }

    [Serializable]
    public class RegistryKeyExtensionException : Exception
    {
        public RegistryKeyExtensionException(string message)
            : base(message)
        {
        }

        protected RegistryKeyExtensionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
