/*
 * Writes the text to the path through File.WriteAllText, creating or overwriting the file.
 */
using System.IO;

namespace AutoMate.Utilities.v11
{
    public static class FileUtilities
    {
        public static void WriteAllText(string path, string text)
        {
            File.WriteAllText(path, text);
        }
    }
}
