/*
 * Carries one file's attributes, three UTC timestamps, name, size and path in readonly fields that
 * only the constructor sets.
 */
using System;
using System.IO;

namespace SolraBex.DataObjects
{
    /// <summary>
    /// Immutable snapshot of a file's metadata; the timestamps are expected in UTC, as the field
    /// names say.
    /// </summary>
    public class FileData
    {
        /// <summary>
        /// A flags value, so one field can hold several attributes combined.
        /// </summary>
        public readonly FileAttributes Attributes;
        public readonly DateTime CreationTimeUtc;
        public readonly DateTime LastAccessTimeUtc;
        public readonly DateTime LastWriteTimeUtc;
        public readonly String Name;
        public readonly long SizeBytes;
        public readonly String Path;

        public FileData(FileAttributes attributes, DateTime creationTimeUtc, DateTime lastAccessTimeUtc, DateTime lastWriteTimeUtc, string name, long sizeBytes, string path)
        {
            this.Attributes = attributes;
            this.CreationTimeUtc = creationTimeUtc;
            this.LastAccessTimeUtc = lastAccessTimeUtc;
            this.LastWriteTimeUtc = lastWriteTimeUtc;
            this.Name = name;
            this.SizeBytes = sizeBytes;
            // Inside the class the simple name Path binds to this field, not to System.IO.Path, so
            // the assignment needs no this qualifier.
            Path = path;
        }
    }
}
