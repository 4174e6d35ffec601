using System;
using SolraBex.DataObjects;

namespace SolraBex.DataObjects
{
    /// <summary>
    /// Discriminates the two CDItem kinds.
    /// </summary>
    public enum CDItemType { File, Folder }

    /// <summary>
    /// Common base abstraction between folders and files.
    /// </summary>
    public interface CDItem
    {
        /// <summary>
        /// Settable so an item can be moved under another folder. The root item's parent is
        /// expected to be null.
        /// </summary>
        CDItem Parent { get; set; }

        /// <summary>
        /// Gets (or generates) the path from the root cloud node to this item.
        /// </summary>
        string CloudPath { get; }
        DateTime CreationDate { get; }
        string FileType { get; }
        string Name { get; }

        /// <summary>
        /// Total Bytes used up in "uploading" for this item, which is the encrypted/padded version of the file.
        /// Number '-1' means "unknown size" - which we may not always be able to know while the upload/download is in progress (needed for views only)
        /// </summary>
        double Size { get; }
        /// <summary>
        /// Whether this item is a File or a Folder.
        /// </summary>
        CDItemType Type { get; }
    }
}
