// Stand-in for Cocoa/Foundation's URLs, file manager and bundle: they do the work on the real file system.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace MonoMac.Foundation
{
    public class NSUrl : NSObject
    {
        readonly Uri _uri;
        readonly string _text;

        public NSUrl(string urlString)
        {
            _text = urlString ?? string.Empty;
            Uri.TryCreate(_text, UriKind.Absolute, out _uri);
        }

        // A string with a scheme stays as it is; a plain path becomes a file URL.
        public NSUrl(string path, bool isDirectory)
        {
            if (Uri.TryCreate(path, UriKind.Absolute, out _uri) && !_uri.IsFile)
            {
                _text = path;
                return;
            }
            var full = System.IO.Path.GetFullPath(path);
            if (isDirectory && !full.EndsWith("/"))
                full += "/";
            _uri = new Uri(full);
            _text = _uri.AbsoluteUri;
        }

        public static NSUrl FromFilename(string path) => new NSUrl(path, Directory.Exists(path));

        public static readonly NSString TypeIdentifierKey = new NSString("NSURLTypeIdentifierKey");

        public string AbsoluteString => _uri != null ? _uri.AbsoluteUri : _text;
        public string Path
        {
            get
            {
                if (_uri == null)
                    return Uri.UnescapeDataString(_text.Split('?', '#')[0]);
                if (!_uri.IsFile)
                    return Uri.UnescapeDataString(_uri.AbsolutePath);
                var local = _uri.LocalPath.TrimEnd('/');
                return local.Length > 0 ? local : "/";
            }
        }
        public string RelativePath => Path;
        public override string ToString() => AbsoluteString;

        // Uniform type identifiers of the library packages the upload code looks for; other folders are
        // "public.folder", other files "public.data".
        static readonly Dictionary<string, string> PackageTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".photoslibrary", "com.apple.photos.library" },
            { ".photolibrary", "com.apple.iphoto.library" },
            { ".migratedphotolibrary", "com.apple.iphoto.library.migrated" },
            { ".aplibrary", "com.apple.aperture.library" },
        };

        public NSDictionary GetResourceValues(NSString[] keys, out NSError error)
        {
            var path = Path;
            bool isDir = Directory.Exists(path);
            if (!isDir && !File.Exists(path))
            {
                error = new NSError("The file \u201c" + System.IO.Path.GetFileName(path) + "\u201d couldn\u2019t be opened because there is no such file.");
                return null;
            }
            error = null;
            var values = new NSDictionary();
            // Only the type identifier key gets a value; any other key asked for is left out of
            // the result, unlike Foundation, which fills in each key it knows.
            foreach (var key in keys)
            {
                if (key.Equals(TypeIdentifierKey))
                {
                    string type;
                    if (!isDir)
                        type = "public.data";
                    else if (!PackageTypes.TryGetValue(System.IO.Path.GetExtension(path), out type))
                        type = "public.folder";
                    values.Set(key, new NSString(type));
                }
            }
            return values;
        }
    }

    public class NSFileAttributes
    {
        public ulong? FileSize { get; set; }
    }

    public class NSFileManager : NSObject
    {
        public static NSFileManager DefaultManager { get; } = new NSFileManager();

        public bool FileExists(string path) => File.Exists(path) || Directory.Exists(path);

        public bool FileExists(string path, ref bool isDirectory)
        {
            isDirectory = Directory.Exists(path);
            return isDirectory || File.Exists(path);
        }

        [DllImport("libc", SetLastError = true)]
        static extern int access(string path, int mode);

        static bool Access(string path, int mode, FileAccess fallback)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
                return false;
            try
            {
                return access(path, mode) == 0;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                if (Directory.Exists(path))
                    return true;
                try { using (File.Open(path, FileMode.Open, fallback, FileShare.ReadWrite)) return true; }
                catch (Exception) { return false; }
            }
        }

        public bool IsReadableFile(string path) => Access(path, 4, FileAccess.Read);
        public bool IsWritableFile(string path) => Access(path, 2, FileAccess.Write);

        public NSFileAttributes GetAttributes(string path)
        {
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            if (!info.Exists)
                return null;
            return new NSFileAttributes
            {
                FileSize = info is FileInfo file ? (ulong)file.Length : 0,
            };
        }

        public NSDirectoryEnumerator GetEnumerator(string path) => new NSDirectoryEnumerator(path);
    }

    // Walks a folder depth first, giving paths relative to it; it does not follow folder links.
    public class NSDirectoryEnumerator : NSObject
    {
        readonly string _root;
        readonly Stack<IEnumerator<string>> _levels = new Stack<IEnumerator<string>>();
        string _descendInto;

        internal NSDirectoryEnumerator(string root)
        {
            _root = root;
            _levels.Push(Entries(root));
        }

        static IEnumerator<string> Entries(string dir)
        {
            string[] entries;
            try { entries = Directory.GetFileSystemEntries(dir); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { entries = new string[0]; }
            Array.Sort(entries, StringComparer.Ordinal);
            return ((IEnumerable<string>)entries).GetEnumerator();
        }

        public NSObject NextObject()
        {
            if (_descendInto != null)
            {
                _levels.Push(Entries(_descendInto));
                _descendInto = null;
            }
            while (_levels.Count > 0)
            {
                var level = _levels.Peek();
                if (!level.MoveNext())
                {
                    _levels.Pop();
                    continue;
                }
                var full = level.Current;
                if (Directory.Exists(full) && new DirectoryInfo(full).LinkTarget == null)
                    _descendInto = full;
                return new NSString(System.IO.Path.GetRelativePath(_root, full));
            }
            return null;
        }

        public void SkipDescendents() { _descendInto = null; }
    }

    // The main bundle is the folder of the running program (AppContext.BaseDirectory).
    public class NSBundle : NSObject
    {
        static readonly Dictionary<string, Dictionary<string, string>> _tables = new Dictionary<string, Dictionary<string, string>>();
        static readonly string[] ImageTypes = { "png", "tiff", "tif", "jpg", "jpeg", "gif", "icns", "pdf" };

        NSBundle(string path) { BundlePath = System.IO.Path.GetFullPath(path).TrimEnd('/'); }

        public static NSBundle MainBundle { get; } = new NSBundle(AppContext.BaseDirectory);

        public static NSBundle FromPath(string path) => path != null && Directory.Exists(path) ? new NSBundle(path) : null;

        public string BundlePath { get; private set; }
        /// <summary>
        /// Resources are looked up in the bundle folder itself, unlike a Cocoa app bundle, whose
        /// resources sit in Contents/Resources.
        /// </summary>
        public string ResourcePath => BundlePath;

        /// <summary>
        /// Only the bundle folder and en.lproj are searched, unlike Foundation, which also looks in
        /// the folders of the user's preferred localizations.
        /// </summary>
        IEnumerable<string> SearchFolders()
        {
            yield return ResourcePath;
            yield return System.IO.Path.Combine(ResourcePath, "en.lproj");
        }

        public string PathForResource(string name, string ofType)
        {
            var file = string.IsNullOrEmpty(ofType) ? name : name + "." + ofType;
            return SearchFolders().Select(dir => System.IO.Path.Combine(dir, file))
                .FirstOrDefault(p => File.Exists(p) || Directory.Exists(p));
        }

        public string PathForImageResource(string name)
        {
            if (System.IO.Path.HasExtension(name) && PathForResource(name, null) is string exact)
                return exact;
            return ImageTypes.Select(type => PathForResource(name, type)).FirstOrDefault(p => p != null);
        }

        public string LocalizedString(string key, string value, string table)
        {
            // Strings always come from en.lproj whatever the user's language, unlike Foundation,
            // which reads the table of the preferred localization.
            var path = System.IO.Path.Combine(ResourcePath, "en.lproj", (string.IsNullOrEmpty(table) ? "Localizable" : table) + ".strings");
            Dictionary<string, string> strings;
            lock (_tables)
            {
                if (!_tables.TryGetValue(path, out strings))
                    _tables[path] = strings = File.Exists(path) ? StringsTable.Parse(File.ReadAllText(path)) : new Dictionary<string, string>();
            }
            if (key != null && strings.TryGetValue(key, out var found))
                return found;
            // A key not in the table with no value gives the key back, so a null key with a null
            // or empty value gives null here, where Foundation gives an empty string.
            return string.IsNullOrEmpty(value) ? key : value;
        }
    }

    // Apple's strings-table form: "key" = "value"; with \" \\ \n \t escapes and /* */ or // comments.
    static class StringsTable
    {
        internal static Dictionary<string, string> Parse(string text)
        {
            var table = new Dictionary<string, string>();
            int i = 0;
            while (true)
            {
                var key = ReadString(text, ref i);
                if (key == null)
                    break;
                Expect(text, ref i, '=');
                table[key] = ReadString(text, ref i) ?? throw new FormatException("A value is missing for \"" + key + "\".");
                Expect(text, ref i, ';');
            }
            return table;
        }

        static void SkipSpace(string text, ref int i)
        {
            while (i < text.Length)
            {
                if (char.IsWhiteSpace(text[i]) || text[i] == '\uFEFF')
                    i++;
                else if (string.CompareOrdinal(text, i, "/*", 0, 2) == 0)
                {
                    var end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? text.Length : end + 2;
                }
                else if (string.CompareOrdinal(text, i, "//", 0, 2) == 0)
                {
                    var end = text.IndexOf('\n', i);
                    i = end < 0 ? text.Length : end + 1;
                }
                else
                    break;
            }
        }

        static void Expect(string text, ref int i, char c)
        {
            SkipSpace(text, ref i);
            if (i >= text.Length || text[i] != c)
                throw new FormatException("Expected '" + c + "' at offset " + i + " of the strings table.");
            i++;
        }

        static string ReadString(string text, ref int i)
        {
            SkipSpace(text, ref i);
            if (i >= text.Length)
                return null;
            if (text[i] != '"')
                throw new FormatException("Expected '\"' at offset " + i + " of the strings table.");
            var sb = new StringBuilder();
            for (i++; i < text.Length && text[i] != '"'; i++)
            {
                if (text[i] != '\\' || i + 1 >= text.Length)
                {
                    sb.Append(text[i]);
                    continue;
                }
                char e = text[++i];
                sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e);
            }
            i++;
            return sb.ToString();
        }
    }
}
