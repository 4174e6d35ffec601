/*
 * Base record for queued transfers, stored through SQLite with an auto-increment Id, the source
 * path and the size in bytes. It also holds the exceptions the upload path reports. Three of them
 * derive from IOException and OverQuotaException from Exception, which decides which
 * FileUploadItem branch catches each.
 */
using System;
using System.Runtime;
using SQLite;
using Platform.Diagnostics;
using Platform.Utility;

namespace SolraBex.UXModels.Transfer.Items
{
    public abstract class QueueItem
    {
        /// <summary>
        /// Marked obsolete as an error, so code cannot call it, while reflection-based creation,
        /// such as SQLite reading rows back, still can.
        /// </summary>
        [Obsolete("Don't use this directly.", true)]
        public QueueItem()
        {
        }

        protected QueueItem(string sourcePath, long size)
        {
            SourcePath = Require.IsNotNull(sourcePath, () => sourcePath);
            Size = size;
        }

        /// <summary>
        /// Assigned by SQLite on insert, so it stays 0 until the row is stored.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public long Size { get; set; }

        public string SourcePath { get; set; }
    }

    public class BadFolderException : System.IO.IOException
    {
        public BadFolderException(string path)
            : base(string.Format("Parent does not exist {0}", path))
        {
        }
    }

    public class FileConflictException : System.IO.IOException
    {
        public FileConflictException(string path)
            : base(string.Format("File '{0}' exists.  Inform user.", path))
        {
        }
    }

    public class FileExistsException : System.IO.IOException
    {
        public FileExistsException(string path)
            : base(string.Format("File '{0}' exists.  Skip file.", path))
        {
        }
    }

    public class OverQuotaException : Exception
    {
        public OverQuotaException(string message)
            : base(message) {}
    }
}
