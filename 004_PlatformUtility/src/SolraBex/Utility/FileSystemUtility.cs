using System;
using System.IO;

namespace SolraBex.Utility
{
    /// <summary>
    /// File-system calls of the transfer code. Dates are in UTC.
    /// </summary>
    public static class FileSystemUtility
    {
        public static bool IsFile(string path)
        {
            return File.Exists(path);
        }

        public static bool IsDirectory(string path)
        {
            return Directory.Exists(path);
        }

        public static bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public static bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// The bytes free to this user on the volume holding path; false if path can't be queried.
        /// </summary>
        public static bool DriveFreeBytes(string path, out ulong freeBytes)
        {
            freeBytes = 0;
            try
            {
                if (!Directory.Exists(path)) return false;
                freeBytes = (ulong)new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string GetRootPath()
        {
            return Path.DirectorySeparatorChar.ToString();
        }

        /// <summary>
        /// A new path in the temporary folder; no file is made there yet.
        /// </summary>
        public static string GetTemporaryFileDownloadPath()
        {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }

        public static DateTime GetCreatedDate(string path)
        {
            return File.GetCreationTimeUtc(path);
        }

        public static DateTime GetModifiedDate(string path)
        {
            return File.GetLastWriteTimeUtc(path);
        }

        public static void ChangeFileDateTimes(string path, DateTime created, DateTime modified)
        {
            File.SetCreationTimeUtc(path, created);
            File.SetLastWriteTimeUtc(path, modified);
        }

        public static void MoveFile(string source, string destination)
        {
            File.Move(source, destination);
        }

        public static void DeleteFile(string path)
        {
            File.Delete(path);
        }
    }
}
