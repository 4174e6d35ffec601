/*
 * Gathers the download and upload view models and a link command factory for the main window,
 * along with command properties that only this class can assign. The constructor checks the two
 * view models and the halt stream for null, keeps the upload model in both MyUploadViewModel and
 * _uploadViewModel, and subscribes to the halt stream so that its first value marks the model as
 * halted.
 */
using SolraBex.Utility;
using SolraBex.ViewModels.Transfer;
using System;
using System.Windows.Input;
using ReactiveUI.Legacy;
using System.Reactive;
using System.Reactive.Linq;
using Platform.Diagnostics;
using System.ComponentModel;

namespace SolraBex.UXModels.Main
{
    public class MainWindowViewModel
    {

        public DownloadViewModel MyDownloadViewModel { get; set; }
        public UploadViewModel MyUploadViewModel { get; set; }

        public ReactiveCommand DisplayDownloadErrorsCommand { get; private set; }
        public ReactiveCommand DisplayUploadErrorsCommand { get; private set; }
        public ReactiveCommand ExitCommand { get; private set; }
        public ICommand HelpPageCommand { get; private set; }
        public ICommand LearnMoreCommand { get; private set; }
        public LinkCommandFactory LinkFactory { get { return _myLinkFactory; } }
        public ICommand ManageStorageCommand { get; private set; }
        public ReactiveCommand OpenDownloadsCommand { get; private set; }
        public ICommand SendFeedbackCommand { get; private set; }
        public ReactiveCommand SignOutCommand { get; private set; }
        public ReactiveCommand StartDownloadCommand { get; private set; }
        public ICommand ViewFilesCommand { get; private set; }
        public ICommand ViewPhotosCommand { get; private set; }
        private LinkCommandFactory _myLinkFactory;
        private string _errorWindowHeaderString = "There was a problem {placeholderTransferType} the following files";

        private bool _halted;
        private UploadViewModel _uploadViewModel;


        /// <summary>
        /// downloadVM, uploadVM and halt go through Require.IsNotNull before use; linkFactory is
        /// stored without a check, so LinkFactory can return null.
        /// </summary>
        public MainWindowViewModel(DownloadViewModel downloadVM, UploadViewModel uploadVM, LinkCommandFactory linkFactory, IObservable<Unit> halt)
        {
            MyDownloadViewModel = Require.IsNotNull(downloadVM, () => downloadVM);
            MyUploadViewModel = Require.IsNotNull(uploadVM, () => uploadVM);
            _uploadViewModel = Require.IsNotNull(uploadVM, () => uploadVM);
            _myLinkFactory = linkFactory;
            // Require.IsNotNull hands back its argument, so the check and the subscription chain
            // together. The subscription handle is not kept, and once any value arrives _halted
            // stays true, as nothing here resets it.
            Require.IsNotNull(halt, () => halt).Subscribe(param =>
            {
                _halted = true;
            });
        }

        public void MainWindowClosing(object sender, CancelEventArgs e)
        {

        }
    }
}
