using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Services.CDS;
using SolraBex.UXModels.Transfer;
using SolraBex.UXModels.Transfer.Items;
using Platform.Diagnostics;

// The members that take the transfer models (UploadItem, TransferQueueModel).
namespace SolraBex.Services.Storage.CDS
{
    public partial class CDSStorageService
    {
        private static readonly TimeSpan EnumerationPollInterval = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// The kept nodes, each once, as enumeration finds them; completes once EnumeratingCloud is
        /// false and every node has been given.
        /// </summary>
        public IObservable<CDSNode> EnumerateDatabase(TransferQueueModel queue, CancellationToken cancellationToken)
        {
            Require.IsNotNull(queue, () => queue);
            return Observable.Create<CDSNode>(async observer =>
            {
                var given = new HashSet<string>();
                var timeStamp = 0L;
                bool enumerating;
                do
                {
                    enumerating = EnumeratingCloud;
                    foreach (var node in Find("TimeStamp >= ? order by TimeStamp", timeStamp).Where(node => given.Add(node.NodeId)))
                    {
                        timeStamp = node.TimeStamp;
                        observer.OnNext(node);
                    }

                    if (enumerating)
                    {
                        await Task.Delay(EnumerationPollInterval, cancellationToken);
                    }
                } while (enumerating);

                observer.OnCompleted();
            });
        }

        /// <summary>
        /// Creates the folder, or uploads the file from its own stream, at the item's remote path.
        /// </summary>
        public async Task<CDSResponse<CDSUploadResponse>> UploadAsync(UploadItem uploadItem, CancellationToken cancellationToken)
        {
            var stream = uploadItem.Type == UploadType.File ? await Service.ObtainStream(uploadItem, cancellationToken) : null;
            return await UploadAsync(stream, uploadItem, cancellationToken);
        }

        /// <summary>
        /// Uploads the item into the folder of its remote path, which must exist (BadFolderException
        /// otherwise). A name the folder holds already ends as Duplicate, a file past the quota as
        /// OverQuota.
        /// </summary>
        public async Task<CDSResponse<CDSUploadResponse>> UploadAsync(Stream stream, UploadItem uploadItem, CancellationToken cancellationToken)
        {
            Require.IsNotNull(uploadItem, () => uploadItem);
            var folderPath = Path.GetDirectoryName(uploadItem.PathRemote.Trim(Path.DirectorySeparatorChar)) ?? string.Empty;
            var folder = await GetFolderAsync(folderPath, cancellationToken);
            if (folder.Status != RequestStatus.Success)
            {
                return new CDSResponse<CDSUploadResponse>(folder.Status);
            }

            var metadata = await Service.GetMetadataForItemAsync(uploadItem, Service.AppId, null, new List<string> { folder.Content.NodeId }, cancellationToken);
            var response = await Service.PostNode(metadata, stream, PostNodeEnum.deduplication, cancellationToken);
            if (response.Status != RequestStatus.Success)
            {
                return new CDSResponse<CDSUploadResponse>(response.Status);
            }

            var node = new CDSNode(response.Content, Path.Combine(folder.Content.Path, response.Content.name));
            Keep(node);
            return new CDSResponse<CDSUploadResponse>(response.Status, new CDSUploadResponse { node = node }, response.OriginalResponseStatusCode);
        }

        /// <summary>
        /// The folder at a path below the root, from the kept nodes or else by listing each folder
        /// on the way down.
        /// </summary>
        private async Task<CDSResponse<CDSNode>> GetFolderAsync(string path, CancellationToken cancellationToken)
        {
            var root = Find("Type = ?", CDSType.Root).FirstOrDefault();
            var response = root != null ? new CDSResponse<CDSNode>(RequestStatus.Success, root, HttpStatusCode.OK) : await GetRootAsync(cancellationToken);
            foreach (var name in path.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (response.Status != RequestStatus.Success)
                {
                    break;
                }

                var parent = response.Content;
                var childPath = Path.Combine(parent.Path, name);
                var folder = Find("Path = ? and Type = ?", childPath, CDSType.Directory).FirstOrDefault()
                             ?? (await ListFolderAsync(parent, cancellationToken)).FirstOrDefault(node => node.Type == CDSType.Directory && string.Equals(node.Path, childPath, StringComparison.OrdinalIgnoreCase));
                if (folder == null)
                {
                    throw new BadFolderException(childPath);
                }

                response = new CDSResponse<CDSNode>(RequestStatus.Success, folder, response.OriginalResponseStatusCode);
            }

            return response;
        }
    }
}
