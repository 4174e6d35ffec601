/*
 * Holds one cloud drive folder: its cloud path, creation date, display name, optional parent and
 * the items passed in at construction. Both full constructors build the same state, with the
 * four-argument one also setting Parent; the two-argument one delegates with no items. Contained
 * items land only in ContainedFilesAndFolders, while ContainedFiles and ContainedFolders start
 * empty and nothing here fills them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using SolraBex.Configuration;
using SolraBex.Diagnostics;
using Newtonsoft.Json;
using Platform.Diagnostics;

namespace SolraBex.DataObjects
{
    public class CDFolder : CDItem
    {
        public CDFolder(string cloudPath, List<CDItem> containedItems, DateTime creationDate)
        {
            CloudPath = Require.IsNotNull(cloudPath, nameof(cloudPath));

            // This first Name is replaced a few lines below by the name taken from the trimmed
            // path.
            Name = Path.GetFileName(this.CloudPath);
            CreationDate = Require.IsNotNull(creationDate, nameof(creationDate));

            // Handles case where cloudPath is only "/" (root path). Root path cannot become a directory
            // info object.
            string tempCloudPath = CloudPath.TrimEnd('/');
            // Trimming trailing slashes lets "/docs/" give "docs"; "/" trims to "" and so gets the
            // fixed root name below.
            Name = Path.GetFileName(tempCloudPath);
            if (string.IsNullOrEmpty(Name))
            {
                Name = "My Cloud Drive";
            }

            ContainedFiles = new List<CDItem>();
            ContainedFolders = new List<CDItem>();
            ContainedFilesAndFolders = new ObservableCollection<CDItem>();

            if (containedItems != null)
            {
                // Items are copied one by one into a new collection, so later additions to the
                // caller's list do not show up here; a null list leaves the folder empty.
                for (int i = 0; i < containedItems.Count; i++)
                {
                    this.ContainedFilesAndFolders.Add(containedItems.ElementAt(i));
                }
            }
        }

        public CDFolder(string cloudPath, DateTime creationDate)
            : this(cloudPath, null, creationDate)
        {
        }

        public CDFolder(string cloudPath, List<CDItem> containedItems, DateTime creationDate, CDItem parentFolder)
        {
            CloudPath = Require.IsNotNull(cloudPath, nameof(cloudPath));

            Name = Path.GetFileName(this.CloudPath);
            CreationDate = Require.IsNotNull(creationDate, nameof(creationDate));

            // Handles case where cloudPath is only "/" (root path). Root path cannot become a directory
            // info object.
            string tempCloudPath = CloudPath.TrimEnd('/');
            Name = Path.GetFileName(tempCloudPath);
            if (string.IsNullOrEmpty(Name))
            {
                Name = "My Cloud Drive";
            }

            ContainedFiles = new List<CDItem>();
            ContainedFolders = new List<CDItem>();
            ContainedFilesAndFolders = new ObservableCollection<CDItem>();

            if (containedItems != null)
            {
                for (int i = 0; i < containedItems.Count; i++)
                {
                    this.ContainedFilesAndFolders.Add(containedItems.ElementAt(i));
                }
            }

            // A null parent leaves Parent at its default, so this call with a null parent ends in
            // the same state as the three-argument constructor.
            if (parentFolder != null)
            {
                this.Parent = parentFolder;
            }
        }

        public string CloudPath { get; private set; }

        public IList<CDItem> ContainedFiles {get; private set;}

        /// <summary>
        /// This is the only collection the constructors fill; being observable, its additions and
        /// removals raise change notifications for anything bound to it.
        /// </summary>
        public ObservableCollection<CDItem> ContainedFilesAndFolders { get; private set; }

        public IList<CDItem> ContainedFolders { get; private set; }

        public DateTime CreationDate { get; private set; }

        public string FileType
        {
            get
            {
                return "folder";
            }
        }

        public string Name { get; set; }

        public CDItem Parent
        {
            get;
            set;
        }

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
                return CDItemType.Folder;
            }
        }
    }
}
