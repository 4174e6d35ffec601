/*
 * Holds one node of a remote file tree as a SQLite row: its id, parent, path, kind, hash, size and
 * dates. A node is built either from a CDSDataItem or as a placeholder that needs only a path.
 * IsValid holds the rules that each node kind must meet. UpdateNode copies another node's fields
 * and revalidates. A static counter shared by all instances supplies the ids for placeholders.
 */
using System;
using System.Linq;
using SolraBex.Services.CDS;
using SQLite;
using Platform.Diagnostics;
using System.Threading;

namespace SolraBex.Services.Storage.CDS
{
    public class CDSNode
    {
        /// <summary>
        /// Raised with Interlocked in every constructor call, so placeholder ids never repeat
        /// within a process.
        /// </summary>
        static long instance;

        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Ignored by SQLite because the value is computed and not stored.
        /// </summary>
        [IgnoreAttribute]
        public bool IsValid
        {
            get
            {
                if (NodeId == null)
                    return false;

                // Roots and directories must have no MD5, and files and assets must have one.
                if (((Type == CDSType.Root) || (Type == CDSType.Directory)) && (MD5 != null) || ((Type == CDSType.Asset) || (Type == CDSType.File)) && (MD5 == null))
                    return false;

                if (String.IsNullOrWhiteSpace(PrimaryParent) && (Type != CDSType.Root))
                    return false;

                // A root's path must be exactly the empty string, while assets, directories and
                // files need a non-empty path. For example, a Directory with path "" fails here.
                if ((Path == null) || ((Type == CDSType.Root) && (Path != String.Empty)) || (((Type == CDSType.Asset) || (Type == CDSType.Directory) || (Type == CDSType.File)) && String.IsNullOrEmpty(Path)))
                    return false;

                // Roots and directories must report size 0, and files and assets must not have a
                // negative size.
                if (((Type == CDSType.Root) || (Type == CDSType.Directory)) && (Size != 0) || ((Type == CDSType.Asset) || (Type == CDSType.File)) && (Size < 0))
                    return false;

                if (Type == CDSType.None)
                    return false;

                return true;
            }
        }

        public string MD5 { get; set; }

        public DateTime ModifiedDate { get; set; }

        [PrimaryKey]
        public string NodeId { get; set; }

        [Indexed]
        public string Path { get; set; }

        [Indexed]
        public string PrimaryParent { get; set; }

        public bool PulledChildren { get; set; }

        public long Size { get; set; }

        [Indexed]
        public long TimeStamp { get; set; }

        [Indexed]
        public CDSType Type { get; set; }

        /// <summary>
        /// Use this constructor when you have the metadata for an object and the path
        /// </summary>
        public CDSNode(CDSDataItem metadata, string path = null, bool placeholder = false)
        {
            long id = Interlocked.Increment(ref instance);
            // A placeholder ignores metadata, takes the counter value as its id (for example "1"
            // or "2") and sets no Type.
            if (placeholder)
            {
                NodeId = id.ToString();
                    
                Require.IsNotNull(path, () => path);
                Path = path;
            }
            else
            {
                SetInternalData(metadata, path);
            }
            // Records the creation moment in UTC ticks; UpdateNode does not copy it.
            TimeStamp = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        ///  Constructor for use in deserialization. Do not use. Marked with ObsoleteAttribute to avoid SQLite complaint.
        /// </summary>
        [Obsolete("Do not use, this is for deserialization.", true)]
        public CDSNode()
        {

        }

        /// <summary>
        /// Copies every field except TimeStamp and PulledChildren. An invalid result throws instead
        /// of returning false, so any value it returns is true.
        /// </summary>
        internal bool UpdateNode(CDSNode cdsNode)
        {
            CreatedDate = cdsNode.CreatedDate;
            NodeId = cdsNode.NodeId;
            MD5 = cdsNode.MD5;
            ModifiedDate = cdsNode.ModifiedDate;
            PrimaryParent = cdsNode.PrimaryParent;
            Path = cdsNode.Path;
            Size = cdsNode.Size;
            Type = cdsNode.Type;

            if (!IsValid)
                throw new ArgumentException("Internal data not set correctly.  Node invalid.");

            return IsValid;
        }

        private bool SetInternalData(CDSDataItem metadata, string path)
        {
            Require.IsNotNull(metadata, () => metadata);
            CreatedDate = metadata.createdDate;
            NodeId = metadata.id;
            ModifiedDate = metadata.modifiedDate;
            // FirstOrDefault gives null when parents is empty, and IsValid then rejects any node
            // that is not a root.
            PrimaryParent = metadata.parents.FirstOrDefault();

            if (metadata.isRoot)
            {
                Type = CDSType.Root;
            }
            else if (metadata.kind == "FILE")
            {
                Type = CDSType.File;
            }
            else if (metadata.kind == "FOLDER")
            {
                Type = CDSType.Directory;
            }
            else if (metadata.kind == "ASSET")
            {
                Type = CDSType.Asset;
            }
            else
            {
                // Type is set to None before throwing, so an object caught in this state is also
                // invalid.
                Type = CDSType.None;
                throw new ArgumentException("CDSDataItem is malformed regarding its 'kind' field");
            }

            if (Type == CDSType.Root)
            {
                Path = String.Empty;
            }
            else
            {
                Require.IsNotNull(path, () => path);
                Path = path;
            }

            // When contentProperties is null, MD5 stays null, so a file or asset fails the check
            // below and throws.
            if (((Type == CDSType.File) || (Type == CDSType.Asset)) && metadata.contentProperties != null)
            {
                MD5 = metadata.contentProperties.md5;
                Size = metadata.contentProperties.size;
            }

            if (!IsValid)
                throw new ArgumentException("Internal data not set correctly.  Node invalid.");
            
            return IsValid;
        }
    }
}
