/*
 * Queue entry for a single file, passing its source path and byte size to QueueItem.
 */
using System;
using System.Linq.Expressions;

namespace SolraBex.UXModels.Transfer.Items
{
    public class QueueFile : QueueItem
    {
        public QueueFile(string sourcePath, long size)
            : base(sourcePath, size)
        { }

        [Obsolete("Don't use this directly.", true)]
        public QueueFile()
        { }
    }
}
