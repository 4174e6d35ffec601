/*
 * Base class for one queued file transfer; it holds the queue item, the cloud and local parent
 * directories and a relative completion path from which both full paths are built. Each item owns
 * a cancellation source, and when a transfer-wide token is supplied the two are linked so that
 * either one can stop the item. Subclasses read the resulting token through ItemCancellationToken
 * when they implement Transfer. Setting State or ErrorState reports the change to
 * TransferViewModel, and Dispose releases the sources and the frozen-progress timer only once.
 */
using System;
using System.IO;
using System.Linq.Expressions;

using Platform.Diagnostics;

using Amazon.Auth.Map;

using SolraBex.Utility;
using SolraBex.ViewModels.Transfer;

using System.Threading;

namespace SolraBex.UXModels.Transfer.Items
{
	public abstract class TransferItem :
		IDisposable
	{
		/// <summary>
		/// Given a 60-second interval in the constructor and disposed together with the item.
		/// </summary>
		public SchedulerTimer TransferItemFrozenProgressTimer = new SchedulerTimer();

		readonly CancellationToken _cancellationToken;
		readonly CancellationTokenSource _itemCancellationTokenSource = new CancellationTokenSource();
		readonly CancellationTokenSource _linkedCancellationTokenSource;

		TransferErrorState _errorState;
		FileState _fileState;

		CancellationToken? _globalCancellationToken;

		protected TransferItem (QueueItem queueItem, string cloudDriveParentDirectory, string localParentDirectory, 
								string completionPath, CancellationToken? transferCancellationTokenNullable)
		{
			TransferItemFrozenProgressTimer.Interval = TimeSpan.FromSeconds(60);

			_globalCancellationToken = transferCancellationTokenNullable;

			Item = Require.IsNotNull(queueItem, () => queueItem);
			CloudDriveParentDirectory = Require.IsNotNull(cloudDriveParentDirectory, () => cloudDriveParentDirectory);
			LocalParentDirectory = Require.IsNotNull(localParentDirectory, () => localParentDirectory);
			CompletionPath = Require.IsNotNull(completionPath, () => completionPath);

			if( _globalCancellationToken != null)
			{
				// The linked source cancels when either the item's own source or the global token
				// cancels; this class owns it and disposes it in Dispose.
				_linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_itemCancellationTokenSource.Token, _globalCancellationToken.Value);
			}

			// Without a global token, the item's own token is used directly.
			_cancellationToken = ( _globalCancellationToken == null ) ? _itemCancellationTokenSource.Token : _linkedCancellationTokenSource.Token;

			_fileState = FileState.WaitingToTransfer;
			_errorState = TransferErrorState.None;

		}

		~TransferItem()
		{
			Dispose(false);
		}

		public string CloudDriveParentDirectory { get; private set; }

		public string CloudDrivePath
		{
			get
			{
				// For example, parent "C:\Docs" with completion "a\b.txt" gives "C:\Docs\a\b.txt";
				// the result is empty if either part has been set to null.
				if (CloudDriveParentDirectory != null && CompletionPath != null)
				{
					return Path.Combine(CloudDriveParentDirectory, CompletionPath);
				}

				return String.Empty;
			}
		}

		public string CompletionPath { get; protected set; }

		public TransferErrorState ErrorState
		{
			get { return _errorState; }
			set
			{
				_errorState = value;
				// Every assignment notifies the view model, even when the value has not changed.
				TransferViewModel.OnTransferItemChangedErrorState(this, value);
			}
		}

		public CancellationToken? GlobalCancellationToken
		{
			get { return _globalCancellationToken; }
			private set { _globalCancellationToken = value; }
		}

		public QueueItem Item { get; private set; }

		public string LocalParentDirectory { get; private set; }

		public string LocalPath
		{
			get
			{
				if (LocalParentDirectory != null && CompletionPath != null)
				{
					return Path.Combine(LocalParentDirectory, CompletionPath);
				}

				return String.Empty;
			}
		}

		public INetworkDetector NetworkDetector { get; set; }

		public FileState State
		{
			get { return _fileState; }
			set
			{
				_fileState = value;
				TransferViewModel.OnTransferItemChangedState(this, value);
			}
		}

        protected bool Disposed { get; private set; }

		protected CancellationToken ItemCancellationToken
		{
			get { return _cancellationToken; }
		}

		public static string CalculateCompletionPath(string path, string localParentDirectory)
		{
			Require.IsNotNull(path, () => path);
			Require.IsNotNull(localParentDirectory, () => localParentDirectory);

			// The completion path is later combined with either parent directory in CloudDrivePath
			// and LocalPath.
			return PathUtilityCore.PathSubtract(path, localParentDirectory);
		}

		public static string CalculateLocalParentDirectory(string userSelectedPath)
		{
			Require.IsNotNull(userSelectedPath, () => userSelectedPath);

			// For "C:\Docs\a.txt" this gives "C:\Docs"; for a root path Path.GetDirectoryName
			// returns null.
			return Path.GetDirectoryName(userSelectedPath);
		}

		#region IDisposable

        /// <summary>
        /// Only records the state; no token is cancelled here, and ErrorState is changed only when
        /// a value is passed.
        /// </summary>
        public virtual void Cancel(FileState state = FileState.Canceled, TransferErrorState? errorState = null)
		{
			State = state;

			if (errorState != null)
			{
				ErrorState = (TransferErrorState)errorState;
			}
		}

		public virtual void InterruptTransfer()
		{
			if (State == FileState.Transferring || State == FileState.WaitingToTransfer)
			{
				// This checks the combined token, so a global cancellation already requested also
				// skips cancelling the item source; a source disposed meanwhile is ignored.
				if (!ItemCancellationToken.IsCancellationRequested && _itemCancellationTokenSource != null)
				{
					try
					{
						_itemCancellationTokenSource.Cancel();
					}
					catch (ObjectDisposedException)
					{
					}
				}

				// Items in any other state keep their state unchanged.
				State = FileState.Interrupted;
			}
		}

        public abstract IObservable<long> Transfer(INetworkDetector networkDetector);

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The flag makes repeated calls, including the one from the finalizer, no-ops.
			if (!Disposed)
			{
				if (_itemCancellationTokenSource != null)
				{
					_itemCancellationTokenSource.Dispose();
				}

				if (_linkedCancellationTokenSource != null)
				{
					_linkedCancellationTokenSource.Dispose();
				}

				if (TransferItemFrozenProgressTimer != null)
				{
					TransferItemFrozenProgressTimer.Dispose();
				}

                Disposed = true;
			}
		}

		#endregion
	}
}
