using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Amazon.Auth.Map;
using SolraBex.Configuration;
using SolraBex.UXModels.Transfer.Items;
using SolraBex.ViewModels.Transfer;
using ReactiveUI;
using SQLite;

namespace SolraBex.UXModels.Transfer
{
    /// <summary>
    /// The files of an upload, kept as rows of the "uploads" table in AppData/uploads.db. A row is
    /// Completed once its upload is done, whether it succeeded or ended with an Error.
    /// </summary>
    public class UploadQueueModel : TransferQueueModel
    {
        private readonly SQLiteConnection _db;

        private bool _enumeratingFileSystem;

        private bool _isUploadingFromiPhoto;

        protected override Configurable<int> MaxTransfers => Configurables.UploadMaxTransfers;

        public UploadQueueModel(INetworkDetector detector)
            : base(detector)
        {
            Directory.CreateDirectory(Platform.Environment.AppDataPath);

            _db = new SQLiteConnection(Path.Combine(Platform.Environment.AppDataPath, "uploads.db"), true);
            _db.BusyTimeout = TimeSpan.FromMinutes(1.0);
            _db.CreateTable<QueueFileUpload>();
        }

        /// <summary>
        /// True while dropped paths are still being walked, so more files may be queued.
        /// </summary>
        public bool EnumeratingFileSystem
        {
            get { return _enumeratingFileSystem; }
            set { this.RaiseAndSetIfChanged(ref _enumeratingFileSystem, value); }
        }

        public bool IsUploadingFromiPhoto
        {
            get { return _isUploadingFromiPhoto; }
            set { this.RaiseAndSetIfChanged(ref _isUploadingFromiPhoto, value); }
        }

        /// <summary>
        /// Queues a file of a dropped path. The completion path is the file's path below the
        /// dropped path's parent, as CreateFolderAsync names the remote folders.
        /// </summary>
        public void Add(string fullName, string dropRoot, long size, UploadViewModel.PhotoLibraryFactory libraryFactory)
        {
            var localParentDirectory = TransferItem.CalculateLocalParentDirectory(dropRoot);
            var completionPath = TransferItem.CalculateCompletionPath(fullName, localParentDirectory);

            if (!IsUploadingFromiPhoto && libraryFactory.GetPhotoLibrary(fullName) != null)
            {
                IsUploadingFromiPhoto = true;
            }

            _db.Insert(new QueueFileUpload(fullName, localParentDirectory, completionPath, size));
        }

        public void ClearQueue()
        {
            _db.DeleteAll<QueueFileUpload>();
            IsUploadingFromiPhoto = false;
        }

        public override void Reset()
        {
            ClearQueue();
            base.Reset();
        }

        public long FetchTotalBytesUploaded()
        {
            return _db.ExecuteScalar<long>("select ifnull(sum(Size), 0) from uploads where Completed = ?", true);
        }

        public int GetErrorCount()
        {
            return _db.Table<QueueFileUpload>().Count(u => u.Error != TransferErrorState.None);
        }

        public List<QueueFileUpload> GetErrors()
        {
            return _db.Table<QueueFileUpload>().Where(u => u.Error != TransferErrorState.None).ToList();
        }

        public int GetFileCompletedTotal()
        {
            return _db.Table<QueueFileUpload>().Count(u => u.Completed);
        }

        public int GetFileTotal()
        {
            return _db.Table<QueueFileUpload>().Count();
        }

        /// <summary>
        /// The first file after the one with id lastId that is not Completed, or null.
        /// </summary>
        public QueueFileUpload GetNextUpload(int lastId)
        {
            return _db.Table<QueueFileUpload>().Where(u => u.Id > lastId && !u.Completed).OrderBy(u => u.Id).FirstOrDefault();
        }

        public void Update(QueueFileUpload upload)
        {
            _db.Update(upload);
        }

        /// <summary>
        /// Runs the uploads, at most MaxTransfers at once.
        /// </summary>
        public IObservable<T> Transfer<T>(IObservable<IObservable<T>> uploads)
        {
            return uploads.Merge(MaxTransfers.Value);
        }
    }
}
