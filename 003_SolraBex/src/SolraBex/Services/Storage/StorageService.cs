/*
 * Declares file download and upload operations that each return an IObservable of long values; one
 * upload overload also takes a ConflictResolution.
 */
using SolraBex.UXModels.Transfer.Items;
using System;

namespace SolraBex.Services.Storage		
{
    public interface StorageService
    {
        IObservable<long> DownloadFileAsync(FileDownloadItem downloadItem);

        IObservable<long> UploadFileAsync(FileUploadItem uploadItem);

        IObservable<long> UploadFileAsync(FileUploadItem uploadItem, ConflictResolution resolution);
    }
	
}
