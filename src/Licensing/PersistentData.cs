/*
 * Stores small string values by key in two places: the per-user application registry key and a
 * file of the same name in the app data folder. Load prefers the registry and falls back to the
 * file, so a value survives as long as either copy remains.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace CefSharpScraper.Licensing
{
    class PersistentData
    {
        class CorruptDataException : Exception
        {
            internal CorruptDataException()
            { }
        }

        static string GetFullPath(string key)
        {
            return Path.Combine(Globals.AppDataDir, key);
        }

        static void SaveToFile(string key, string value)
        {
            string Path = GetFullPath(key);
            bool fileExisted = File.Exists(Path);

            using (StreamWriter sw = new StreamWriter(Path))
            {
                sw.Write(value);
            }
            
            // Only a newly created file is marked hidden; an existing file keeps its attributes.
            if(!fileExisted) File.SetAttributes(Path, File.GetAttributes(Path) | FileAttributes.Hidden);
        }

        static string ReadFromFile(string key)
        {
            try
            {
                using (StreamReader sr = new StreamReader(GetFullPath(key)))
                {
                    return sr.ReadToEnd();
                }
            }
            catch
            {
                // Any read failure, such as a missing file, becomes null, which callers treat as
                // no stored value.
                return null;
            }
        }

        internal static void Save(string key, string value)
        {
            /* Save in registry */
            try
            {
                // The registry write comes first; if it throws, the file write is skipped and the
                // failure is swallowed.
                Application.UserAppDataRegistry.SetValue(key, value);
                SaveToFile(key, value);
            }
            catch
            { 
                /* Permission denied */
            }
        }

        internal static string Load (string key)
        {
            // A stored value that is not a string is treated as absent.
            string value = Application.UserAppDataRegistry.GetValue(key, null) as string;
            if (value != null) return value;

            return ReadFromFile(key);
        }
    }
}
