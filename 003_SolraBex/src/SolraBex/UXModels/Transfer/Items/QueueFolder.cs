/*
 * Queue entry for a folder, always recorded with size zero.
 */
namespace SolraBex.UXModels.Transfer.Items
{
    public class QueueFolder : QueueItem
    {
        public QueueFolder(string sourcePath)
            : base(sourcePath, 0)
        { }
    }
}
