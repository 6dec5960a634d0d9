/*
 * Strips from a name every character the platform rejects, first invalid file-name characters and
 * then invalid path characters.
 */
using System.IO;
namespace NetFSTools.HFS.Utils
{
    public class TrimIllegalCharacters
    {
        public static string Trim(string origName)
        {
            string newName = origName;
            foreach (char c in Path.GetInvalidFileNameChars())
                newName = newName.Replace(c.ToString(), "");

            foreach (char c in Path.GetInvalidPathChars())
                newName = newName.Replace(c.ToString(), "");

            return newName;
        }
    }
}
