/*
 * Caches a language name read lazily from the first line of a file named "language" next to the
 * executing assembly, using an empty string when the file is absent or reading fails; assigning
 * the property replaces the cached value.
 */
using System;

namespace GUILib
{
    public static class LanguageOverride
    {
        private const string LANGUAGE_OVERRIDE_FILENAME = "language";
        private static string __LanguageOverride;

        public static string Language
        {
            get
            {
                // Null marks the value as not yet read, so assigning null makes the next get read
                // the file again.
                if (__LanguageOverride == null)
                {
                    try
                    {
                        string dir = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                        dir = dir.Replace("file:///", "");
                        string file = System.IO.Path.GetDirectoryName(dir) + "\\" + LANGUAGE_OVERRIDE_FILENAME;
                        if (System.IO.File.Exists(file))
                        {
                            using (System.IO.TextReader trd = new System.IO.StreamReader(file))
                                __LanguageOverride = trd.ReadLine().Trim();
                        }
                        else
                            __LanguageOverride = "";
                    }
                    catch
                    {
                        // Also reached when the file is empty, since ReadLine then returns null
                        // and Trim throws.
                        __LanguageOverride = "";
                    }
                }

                return __LanguageOverride;
            }
            set
            {
                __LanguageOverride = value;
            }
        }
    }
}
