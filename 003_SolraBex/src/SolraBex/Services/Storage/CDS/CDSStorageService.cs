/*
 * Keeps a local SQLite copy of the drive's nodes beside the CDSService calls: GetRootAsync,
 * ListFolderAsync and uploads store nodes through Keep, and Find reads them back with a SQL
 * condition. Every use of the connection locks on the Lazy that opens it, so lookups from
 * EnumerateDatabase can run while EnumerateCloudAsync is still writing. EnumeratingCloud links the
 * two: the walk sets it for its whole length, and the polling reader stops after it turns false.
 * ResetCache empties the table without closing the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Auth.Map;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services.CDS;
using Platform.Diagnostics;
using SQLite;

namespace SolraBex.Services.Storage.CDS
{
    /// <summary>
    /// The storage operations the view models use, over CDSService, with the drive's nodes kept in
    /// a SQLite table ("nodes.db") as enumeration and uploads find them, each with its path below
    /// the root.
    /// </summary>
    public partial class CDSStorageService : ICDSStorageService
    {
        private static readonly Logger _log = LogManager.GetLogger(typeof(CDSStorageService));

        /// <summary>
        /// The file is opened and its table created on first use, once, whichever thread gets there
        /// first.
        /// </summary>
        private readonly Lazy<SQLiteConnection> _db = new Lazy<SQLiteConnection>(OpenDatabase);

        public CDSStorageService(AuthenticatedClientProvider httpClientProvider, CancellationToken cancellationToken, INetworkDetector detector)
        {
            Service = new CDSService(httpClientProvider, cancellationToken, detector);
        }

        public bool EnumeratingCloud { get; set; }

        public CDSService Service { get; private set; }

        public Task<CDSResponse<Stream>> DownloadFileAsync(CDSNode node, CancellationToken cancellationToken)
        {
            Require.IsNotNull(node, () => node);
            return Service.DownloadNodeContent(node.NodeId, cancellationToken);
        }

        /// <summary>
        /// Walks the drive from the root, folder by folder, and keeps each node it finds; a folder
        /// whose listing fails is logged and skipped. EnumeratingCloud is false once the walk ends.
        /// </summary>
        public async Task EnumerateCloudAsync(CDSNode root, CancellationToken cancellationToken)
        {
            Require.IsNotNull(root, () => root);
            EnumeratingCloud = true;
            try
            {
                // Breadth-first: a root holding folders A and B is listed, then A, then B, then
                // A's subfolders. Files are kept by the listing but never queued.
                var folders = new Queue<CDSNode>(new[] { root });
                while (folders.Count > 0)
                {
                    var folder = folders.Dequeue();
                    // A folder whose listing fails yields no children here, so nothing below it is
                    // walked.
                    foreach (var node in (await ListFolderAsync(folder, cancellationToken)).Where(node => node.Type == CDSType.Directory))
                    {
                        folders.Enqueue(node);
                    }
                }
            }
            finally
            {
                // Cleared in finally, so a cancelled or failed walk still lets EnumerateDatabase
                // finish.
                EnumeratingCloud = false;
            }
        }

        public Task<CDSResponse<CDSGetAvailableBenefitsResponse>> GetAvailableBenefitsAsync(CancellationToken? cancellationTokenNullable = null)
        {
            return Service.GetAvailableBenfits(cancellationTokenNullable);
        }

        /// <summary>
        /// The number of files on the drive, from the count of the first page of a file listing.
        /// </summary>
        public async Task<CDSResponse<long>> GetFileTotalAsync(CancellationToken? cancellationTokenNullable = null)
        {
            // Only the listing's count is read, not its items; without content the result carries
            // just the status.
            var response = await Service.ListNodes(1, "kind:" + CDSService.KindFile, cancellationTokenNullable, true);
            return response.Content == null
                ? new CDSResponse<long>(response.Status)
                : new CDSResponse<long>(response.Status, response.Content.count, response.OriginalResponseStatusCode);
        }

        public Task<CDSResponse<CDSGetQuotaResponse>> GetQuotaAsync(CancellationToken? cancellationTokenNullable = null)
        {
            return Service.GetQuota(cancellationTokenNullable);
        }

        public async Task<CDSResponse<CDSNode>> GetRootAsync(CancellationToken cancellationToken)
        {
            var response = await Service.GetRootNode(cancellationToken);
            // A failed call, empty content or an empty data list all end here with only the
            // status, and nothing is kept.
            var item = response.Status == RequestStatus.Success && response.Content != null ? response.Content.data.FirstOrDefault() : null;
            if (item == null)
            {
                return new CDSResponse<CDSNode>(response.Status);
            }

            var root = new CDSNode(item);
            // Kept so GetFolderAsync can find the root by its Type without another call.
            Keep(root);
            return new CDSResponse<CDSNode>(response.Status, root, response.OriginalResponseStatusCode);
        }

        public Task<CDSResponse<CDSGetUsageResponse>> GetUsageAsync(CancellationToken? cancellationTokenNullable = null)
        {
            return Service.GetUsage(cancellationTokenNullable);
        }

        public void ResetCache()
        {
            lock (_db)
            {
                // Rows go, but the table and the open connection remain for later Keep calls.
                _db.Value.DeleteAll<CDSNode>();
            }
        }

        private static SQLiteConnection OpenDatabase()
        {
            Directory.CreateDirectory(Platform.Environment.AppDataPath);
            // CreateTable adds the table when it is missing and leaves existing rows, so kept
            // nodes stay in the file until ResetCache.
            var db = new SQLiteConnection(Path.Combine(Platform.Environment.AppDataPath, "nodes.db"));
            db.CreateTable<CDSNode>();
            return db;
        }

        /// <summary>
        /// The kept nodes that match the condition, which takes its values as parameters.
        /// </summary>
        private List<CDSNode> Find(string condition, params object[] values)
        {
            lock (_db)
            {
                // The condition is appended as SQL text and the values fill its ? placeholders in
                // order; the rows are listed before the lock is released.
                return _db.Value.Query(_db.Value.GetMapping<CDSNode>(), "select * from CDSNode where " + condition, values).Cast<CDSNode>().ToList();
            }
        }

        private void Keep(CDSNode node)
        {
            lock (_db)
            {
                // Replaces the row with the same primary key instead of adding one.
                _db.Value.InsertOrReplace(node);
            }
        }

        /// <summary>
        /// Lists a folder's children and keeps them; none when the listing fails.
        /// </summary>
        private async Task<List<CDSNode>> ListFolderAsync(CDSNode folder, CancellationToken cancellationToken)
        {
            var response = await Service.ListChildren(folder.NodeId, cancellationToken);
            if (response.Status != RequestStatus.Success)
            {
                // The folder is not marked as pulled, and its failure is only logged.
                _log.Event(LogEvents.ListFolderFailed, folder.Path, response.Status);
                return new List<CDSNode>();
            }

            // Each child's path joins its folder's path and its name with Path.Combine, so a child
            // named 2019 in a folder at Photos gets Photos, the directory separator, then 2019.
            var nodes = response.Content.data.Select(item => new CDSNode(item, Path.Combine(folder.Path, item.name))).ToList();
            nodes.ForEach(Keep);
            folder.PulledChildren = true;
            // Kept again so the stored row records PulledChildren.
            Keep(folder);
            return nodes;
        }

        private static class LogEvents
        {
            public static readonly LogEventTemplate ListFolderFailed = new LogEventTemplate.Builder
            {
                Level = Level.Warn,
                Name = "ListFolderFailed",
                Message = "Path='{0}', Status={1}"
            }.Build();
        }
    }
}
