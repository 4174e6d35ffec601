using System.IO;
using System.Text.RegularExpressions;

namespace SolraBex.Utility
{
    public class PathUtilityCore
    {
        private const string _invalidFileCharReplacement = "_";
        private const string _invalidPathCharReplacement = "_";
        private static readonly Regex _invalidPathCharRegex;

        /// <summary>
        /// The path and file-name character sets are joined into one bracket class, so a single
        /// Replace pass cleans both kinds.
        /// </summary>
        static PathUtilityCore()
        {
            string invalidFileName = new string(Path.GetInvalidFileNameChars());
            string invalidPath = new string(Path.GetInvalidPathChars());
            string invalidChars = "[" + Regex.Escape(invalidFileName + invalidPath) + "]";
            _invalidPathCharRegex = new Regex(invalidChars, RegexOptions.Compiled);
        }

        public static string GetLongPathRoot(string path)
        {
            // With an empty character set, TrimStart removes whitespace. An empty path throws on
            // the index below.
            path = path.TrimStart(new char[] { });

            // Check for unix-style path (linux, OSX, Windows FCU) - otherwise we'll move forward as if it's a Windows path
            if (path[0] == '/')
            {
                return '/'.ToString();
            }

            // Matches a drive letter in either case, with any number of trailing backslashes:
            // "c:\\x" yields "c:\\".
            string matchString = @"^((?i)(?s)[A-Z]):(\\)*";
            var regex = new Regex(matchString, RegexOptions.Compiled);
            var regexMatch = regex.Match(path);
            if (regexMatch.Success)
            {
                return regexMatch.Value;
            }

            // Relative and UNC paths have no root here, so nothing is removed from them.
            return string.Empty;
        }

        public static string PathFix(string path)
        {
            string returnVal;

            if (string.IsNullOrEmpty(path))
            {
                returnVal = string.Empty;
            }
            else
            {
                // The drive or root is removed before characters are replaced, since the
                // replacement turns its ':' or separators into '_' and it would no longer match.
                string newPath = RemoveDrive(path);
                returnVal = _invalidPathCharRegex.Replace(newPath, _invalidPathCharReplacement);
            }

            return returnVal;
        }

        /// <summary>
        ///     Given a path, compute the relative filepath given an absolute basePath, i.e.:
        ///     PathSubtract("/a/b/c", "/a/b") => "c"
        ///     PathSubtract("/a/b/c", "/x/b/c") =>  null
        /// </summary>
        /// <param name="path"></param>
        /// <param name="pathBase"></param>
        /// <returns></returns>
        public static string PathSubtract(string path, string pathBase)
        {
            if ((path == null) || (pathBase == null))
            {
                return null;
            }

            // Ordinal matching at index 0 only; "/a/bc" minus "/a/b" gives "c", because no
            // separator boundary is checked.
            int remainderStartIndex = path.IndexOf(pathBase, System.StringComparison.Ordinal);

            if (remainderStartIndex != 0)
            {
                return null;
            }

            int remainderPathStart = remainderStartIndex + pathBase.Length;
            // An exact match leaves nothing behind and returns null, not an empty string.
            if (remainderPathStart >= path.Length)
            {
                return null;
            }

            return path.Remove(0, remainderPathStart).TrimStart('/');
        }

        public static string RemoveDrive(string path)
        {
            return path.Substring(GetLongPathRoot(path).Length);
        }

        public static string UnixPathFromWindowsPath(string windowsPath)
        {
            return windowsPath.Replace(@"\", "/");
        }
    }
}
