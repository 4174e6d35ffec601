/*
 * Downloads a file with WebClient and publishes integer progress percentages through
 * DownloadProgress. The subject completes when the download ends without error and errors
 * otherwise. Two helpers sit alongside it: one reads an S3ConfigurationModel from a JSON file and
 * one returns the HTTP status of a HEAD request.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using ReactiveUI;
using System.Reactive.Subjects;
using Newtonsoft.Json;

namespace SolraBex
{
	public class UpdateDownloader : ReactiveObject
	{
		public ISubject<int> DownloadProgress { get; set; }

		private CancellationToken _cancellationToken;

		public UpdateDownloader ()
		{
			// A BehaviorSubject replays its latest value to new subscribers, starting with 0.
			DownloadProgress = new BehaviorSubject<int> (0);
		}

		/// <summary>
		/// The last percentage published; the progress callback uses it to drop repeats.
		/// </summary>
		private int _currentProgress;
		public void DownloadFile (Uri downloadUri, string localFilePath, CancellationToken cancelToken)
		{
			//Let subscribers know something is starting to Download
			DownloadProgress.OnNext (0);

			//Type Agnostic Downloader
			using (WebClient client = new WebClient ()) {
				client.DownloadProgressChanged += new DownloadProgressChangedEventHandler (DownloadProgressChangedCallback);
				client.DownloadFileCompleted += new AsyncCompletedEventHandler (DownloadCompletedCallback);
				// Cancelling the token calls CancelAsync on this client, which stops the download
				// already in progress.
				cancelToken.Register (() => client.CancelAsync ());
				client.DownloadFileAsync (downloadUri, localFilePath);
			}
		}

		/// <summary>
		/// The subject ends either way, with OnCompleted on success and OnError with the download's
		/// error otherwise, and accepts no further values after that.
		/// </summary>
		private void DownloadCompletedCallback (object sender, AsyncCompletedEventArgs e)
		{
			if (e.Error == null) {
				DownloadProgress.OnCompleted ();
			} else {
				DownloadProgress.OnError (e.Error);
			}
		}

		public S3ConfigurationModel GetS3ConfigFromJson (string jsonFilePath)
		{
			// Returns null when the file does not exist or its text fails to deserialize.
			S3ConfigurationModel configJson = null;

			//Make sure path exists
			if (File.Exists (jsonFilePath)) {
				string jsonText = File.ReadAllText (jsonFilePath);

				try {
					configJson = JsonConvert.DeserializeObject<S3ConfigurationModel> (jsonText);
				} catch (Exception) {
					//No need to do anything here
				}
			}
			return configJson;
		}

		/// <summary>Returns the HTTP status code of a HEAD request to the given url.</summary>
		/// <param name="url">The address to check.</param>
		public HttpStatusCode GetUrlHttpStatusCode (string url)
		{
			// Unused serves as the result when no status is obtained. A WebException without a
			// protocol error, such as a failed connection, leaves it unchanged, while a protocol
			// error such as 404 returns the code from the error's response. Other exception types
			// propagate to the caller.
			var statusCode = HttpStatusCode.Unused;
			try {
				var request = WebRequest.Create (url) as HttpWebRequest;
				request.Method = "HEAD";
				var response = request.GetResponse () as HttpWebResponse;
				statusCode = response.StatusCode;
			} catch (WebException e) {
				if (e.Status == WebExceptionStatus.ProtocolError) {
					statusCode = ((HttpWebResponse)e.Response).StatusCode;
				}
			}
			return statusCode;
		}

		private void DownloadProgressChangedCallback (object sender, DownloadProgressChangedEventArgs e)
		{
			// Only changes are published: reports of 12, 12 and 13 emit 12 once and then 13.
			if (e.ProgressPercentage != _currentProgress) {
				_currentProgress = e.ProgressPercentage;
				DownloadProgress.OnNext (e.ProgressPercentage);
			}
		}
	}
}
