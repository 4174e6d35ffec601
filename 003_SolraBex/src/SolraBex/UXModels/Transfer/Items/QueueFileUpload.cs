/*
 * Stores a queued upload as a row of the SQLite "uploads" table. It adds the local parent
 * directory, remote completion path, optional replacement file name, attempt count, completion
 * flag and error state to the file's path and size.
 */
using System;
using SQLite;

namespace SolraBex.UXModels.Transfer.Items
{
    [Table("uploads")]
    public class QueueFileUpload : QueueFile
    {
        /// <summary>
        /// New entries start uncompleted, with zero attempts and no error; a null
        /// overriddenFileName flows into FileUploadItem.ModifiedName.
        /// </summary>
        public QueueFileUpload(string sourcePath, string localParentDirectory, string completionPath,
            long size, string overriddenFileName = null)
            : base(sourcePath, size)
        {
            LocalParentDirectory = localParentDirectory;
            CompletionPath = completionPath;
            OverriddenFileName = overriddenFileName;
            Completed = false;
            Attempts = 0;
            Error = TransferErrorState.None;
        }

        [Obsolete("Don't use this directly.", true)]
        public QueueFileUpload()
        { }

        public int Attempts { get; set; }

        public bool Completed { get; set; }

        public string CompletionPath { get; set; }

        public TransferErrorState Error { get; set; }

        public string LocalParentDirectory { get; set; }

        public string OverriddenFileName { get; set; }
    }
}
