/*
 * Swaps every character the current OS forbids in file names for an underscore, one for one, using
 * a single compiled regex built once.
 */
using System;
using System.Text.RegularExpressions;
namespace TelemedicineDicomListener.Extensions
{
    public static class FilenameExtensions
    {
        private const string REPLACEMENT = "_";
        /// <summary>
        /// Escaping keeps characters such as backslash from being read as regex syntax inside the
        /// character class.
        /// </summary>
        private static readonly Regex RemoveInvalidChars = new Regex(
    $"[{Regex.Escape(new string(System.IO.Path.GetInvalidFileNameChars()))}]",
    RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        public static string SanitizeFilename(this string fileName)
        {
            return RemoveInvalidChars.Replace(fileName, REPLACEMENT);
        }
    }
}
