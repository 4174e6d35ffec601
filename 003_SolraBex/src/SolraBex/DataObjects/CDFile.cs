/*
 * Holds one cloud drive file as a record of its cloud path, byte size and creation date, with its
 * name and extension read from the path; Size reports 0 and Type reports File.
 */
using System;
using System.IO;
using SolraBex.Configuration;
using SolraBex.Diagnostics;
using Newtonsoft.Json;
using Platform.Diagnostics;
using System.Linq;

namespace SolraBex.DataObjects
{
    public class CDFile : CDItem
    {
        public CDFile(string cloudPath, ulong fileSize, DateTime creationDate)
        {
            CloudPath = Require.IsNotNull(cloudPath, nameof(cloudPath));

            Name = Path.GetFileName(this.CloudPath);
            FileSize = fileSize;
            CreationDate = Require.IsNotNull(creationDate, nameof(creationDate));
        }

        public string CloudPath { get; private set; }

        public DateTime CreationDate { get; private set; }

        public ulong FileSize { get; private set; }

        public string FileType
        {
            get
            {
                // Drops the first two characters, then takes the text after the last '/' and after
                // the last '.': "/a/docs/report.pdf" becomes "/docs/report.pdf", then
                // "report.pdf", then "pdf". A name without a dot comes back whole.
                string bareCloudPath = CloudPath.Substring(2);
                string[] folders = bareCloudPath.Split('/');
                string fileName = folders[folders.Count() - 1];
                string[] parts = fileName.Split('.');
                string fileType = parts[parts.Count() - 1];
                return fileType;
            }
        }

        public string Name { get; private set; }

        public CDItem Parent { get; set; }

        public double Size
        {
            get
            {
                return 0;
            }
        }

        public CDItemType Type
        {
            get
            {
                return CDItemType.File;
            }
        }
    }
}
