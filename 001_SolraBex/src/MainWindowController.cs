/*
 * Runs the main upload and download window. It connects the AppKit outlets loaded from the nib to
 * a MainWindowViewModel and to that model's upload and download view models. ReactiveUI
 * subscriptions turn their property changes into UI updates; these are filtered by IsClosing and
 * moved to the main thread. User actions such as buttons, open panels and dropped paths go the
 * other way, starting, pausing or cancelling transfers through view-model commands and methods.
 * SetViewModel has to run before the nib loads, because AwakeFromNib registers the subscriptions
 * against that model, and the AccountViewModel setter needs it too. Boolean flags keep at most one
 * of each alert open and record whether a pause came from the user or from a lost connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MonoMac.Foundation;
using MonoMac.AppKit;
using MonoMac.ObjCRuntime;
using System.IO;
using Amazon.Auth.Map;
using SolraBex.Utility;
using SolraBex.UXModels.Main;
using SolraBex.UXModels.Transfer;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Configuration;
using MonoMac.WebKit;
using SolraBex.ViewModels.Transfer;
using System.IO.Pipes;
using ReactiveUI;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using SolraBex.Configuration.Items;
using System.Drawing;
using System.Diagnostics;
using Autofac;
using CloudDriveCore;

namespace SolraBex
{
    /// <summary>
    /// The main window is all we care about on mac.
    /// </summary>
    [Register("MainWindowController")]
    public class MainWindowController : NSWindowController
    {
        /// <summary>
        /// Content view that FixBanner places inside AlertBox. The banner-text subscription in the
        /// AccountViewModel setter writes into it, so FixBanner, which runs from AwakeFromNib, has
        /// to have run before any banner text arrives.
        /// </summary>
        private VerticallyCenteredTextView _alertBoxMessageTextView;
        /// <summary>
        /// Created in Initialize and attached as the window's delegate in WindowDidLoad, which also
        /// hands it this controller and the view model.
        /// </summary>
        private MainWindowDelegate _mainWindowDelegate;
        /// <summary>
        /// Turns UserLink values into URLs and commands. Both callbacks given to it open the link
        /// through a shell-execute Process.Start, so the system's default handler for that link
        /// opens it.
        /// </summary>
        private LinkCommandFactory _linkCommandFactory;
        private MainWindowViewModel _mainWindowViewModel;
        /// <summary>
        /// Window for Rx Sample on the statistics streams, giving at most one refresh per 100 ms.
        /// For example, 30 property changes inside one window produce a single UI update carrying
        /// the latest values.
        /// </summary>
        private TimeSpan _transferStatsUpdateRate = TimeSpan.FromMilliseconds(100);
        private AccountViewModel _accountViewModel;
        /// <summary>
        /// Built in the AccountViewModel setter. AlertBoxCloseAction and the photo-library banner
        /// subscription in RegisterUploadEvents dereference it, so they rely on an account having
        /// been set first.
        /// </summary>
        private BannerViewModel _bannerViewModel;
        /// <summary>
        /// This flag and the other three *Shown flags each guard one alert. Each is set before its
        /// dialog opens and cleared by that dialog's callback, so repeated triggers while the
        /// dialog is up are ignored.
        /// </summary>
        private bool _isOverQuotaPopUpShown;
        private bool _isSkippingiPhotoErrorPopUpShown;
        /// <summary>
        /// True while the paused UI is on screen, whether the user paused or the connection
        /// dropped. It keeps the frozen-file spinner hidden, and it is cleared on resume, on
        /// reconnect and on cancel.
        /// </summary>
        private bool _isProgressBarUploadPaused;
        private bool _isNetworkAlertShown;
        /// <summary>
        /// True only for pauses the user asked for. A reconnect resumes the upload automatically
        /// unless this is set, and UploadViewModelStateChangedHandler skips progress refreshes
        /// while it is true.
        /// </summary>
        private bool _isUploadPausedByUser;
        private bool _isRootDirectoryUploadPopUpShown;
        /// <summary>
        /// Centered attribute set for the footer message text. All three constructors build it the
        /// same way before Initialize runs.
        /// </summary>
        private NSStringAttributes standardMessagingTxtAttributes;

        /// <summary>
        /// Constructor for wrapping an existing native object. Like the coder constructor, it
        /// builds the footer attributes, runs Initialize and leaves _detector null.
        /// </summary>
        public MainWindowController(IntPtr handle)
            : base(handle)
        {
            this.standardMessagingTxtAttributes = new NSStringAttributes()
            {
                ForegroundColor = Constants.StandardTxtColorMainWindow,
                Font = NSFont.SystemFontOfSize(Constants.StandardTxtSizeMainWindow),
                ParagraphStyle = new NSMutableParagraphStyle() { Alignment = NSTextAlignment.Center }
            };
            this.Initialize();
        }

        // Called when created from unmanaged code
        [Export("initWithCoder:")]
        public MainWindowController(NSCoder coder)
            : base(coder)
        {
            this.standardMessagingTxtAttributes = new NSStringAttributes()
            {
                ForegroundColor = Constants.StandardTxtColorMainWindow,
                Font = NSFont.SystemFontOfSize(Constants.StandardTxtSizeMainWindow),
                ParagraphStyle = new NSMutableParagraphStyle() { Alignment = NSTextAlignment.Center }
            };
            this.Initialize();
        }

        // Call to load from the XIB/NIB file
        public MainWindowController(INetworkDetector detector)
            : base("MainWindow")
        {
            this.standardMessagingTxtAttributes = new NSStringAttributes()
            {
                ForegroundColor = Constants.StandardTxtColorMainWindow,
                Font = NSFont.SystemFontOfSize(Constants.StandardTxtSizeMainWindow),
                ParagraphStyle = new NSMutableParagraphStyle() { Alignment = NSTextAlignment.Center }
            };

            // Only this constructor receives a network detector. The AccountViewModel setter
            // passes it to BannerViewModel, so instances made by the other two constructors pass
            // null there.
            _detector = detector;

            this.Initialize();
        }

        /// <summary>
        /// Public property despite its field-style name. The AccountViewModel setter passes it to
        /// BannerViewModel.
        /// </summary>
        public INetworkDetector _detector { get; set; }

        /// <summary>
        /// Settable property, separate from the MyDottedOutlineBox outlet. HideDropFilesBox,
        /// ShowDropFilesBox and the download State subscription dereference it, so it needs a value
        /// before they run.
        /// </summary>
        public DottedOutlineBox MyDottedBox { get; set; }

        /// <summary>
        /// Checked first by the transfer subscriptions in RegisterDownloadEvents and
        /// RegisterUploadEvents, except the DropPathsCommand one. Setting it true stops their UI
        /// updates. The check runs on the thread that raised the change, before ObserveOn moves to
        /// the main thread.
        /// </summary>
        public bool IsClosing { get; set; }

        /// <summary>
        /// Created lazily by InitErrorListView, already from Initialize. Close and Dispose pass on
        /// to it when it is not null.
        /// </summary>
        public ErrorListViewController ErrorListViewController { get; set; }

        /// <summary>
        /// Reads the outlet's live Enabled state, which EnableUploadDownloadButtons and
        /// DisableUploadDownloadButtons switch. Reading it before the nib loads dereferences a null
        /// outlet.
        /// </summary>
        public bool IsUploadFilesButtonEnabled
        {
            get
            {
                return UploadFilesButton.Enabled;
            }
        }

        /// <summary>
        /// Returns whatever SetViewModel stored; null until it has been called.
        /// </summary>
        public MainWindowViewModel MyMainWindowViewModel
        {
            get
            {
                return this._mainWindowViewModel;
            }
        }

        /// <summary>
        /// Setting a non-null account builds the banner view model and subscribes the footer and
        /// banner views; a null value only clears the field. The setter reads
        /// _mainWindowViewModel.LinkFactory and several outlets, so SetViewModel and the nib load
        /// must already have happened. Each non-null assignment adds another set of these
        /// subscriptions.
        /// </summary>
        public AccountViewModel AccountViewModel
        {
            get
            {
                return this._accountViewModel;
            }
            set
            {
                this._accountViewModel = value;
                if (this.AccountViewModel != null)
                {
                    this._bannerViewModel = new BannerViewModel(this._accountViewModel, _detector, this._mainWindowViewModel.LinkFactory);

                    // WhenAnyValue emits the current value at once, so the logo, message and
                    // learn-more link get the right visibility as soon as the account is set, and
                    // then follow every later change.
                    this.AccountViewModel
                        .WhenAnyValue(model => model.IsPrimeAvailable)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(isPrimeAvailable =>
                        {
                            this.AmazonPrimeLogo.Hidden = this.PrimeMessagingTxt.Hidden = this.LearnMoreTextView.Hidden = !isPrimeAvailable;
                        });

                    // Frames captured once, here. The banner-text handler always computes from
                    // these originals, so showing several banner texts in a row does not shrink
                    // the box step by step.
                    var myDottedOutlineBoxFrame = this.MyDottedOutlineBox.Frame;
                    var headerBoxFrame = this.HeaderBox.Frame;

                    this._bannerViewModel
                        .WhenAnyValue(vm => vm.BannerText)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(bannerContent =>
                        {
                            // Null or empty text leaves the layout untouched; this also absorbs an
                            // empty initial value from WhenAnyValue.
                            if (string.IsNullOrEmpty(bannerContent))
                            {
                                return;
                            }
                            var bannerText = new NSMutableAttributedString(bannerContent).ConvertToLinkedString().AddAttributes(new NSStringAttributes().ForegroundColor(NSColor.White).Font(NSFont.SystemFontOfSize(Constants.StandardTxtSizeMainWindow)));
                            this._alertBoxMessageTextView.SetAttributedValue(bannerText);
                            this._alertBoxMessageTextView.Alignment = NSTextAlignment.Left;
                            this._alertBoxMessageTextView.LinkTextAttributes = new NSStringAttributes().ForegroundColor(NSColor.White).Font(NSFont.SystemFontOfSize(Constants.StandardTxtSizeMainWindow)).Cursor(NSCursor.PointingHandCursor).Dictionary;
                            // After SizeToFit the dotted box loses the banner's height and the
                            // header's Y drops by the same amount. With an original box height of
                            // 300 and a fitted banner of 40, the box becomes 260 and the header's
                            // Y falls by 40.
                            this.AlertBox.SizeToFit();
                            this.MyDottedOutlineBox.SetFrameSize(new SizeF(myDottedOutlineBoxFrame.Width, myDottedOutlineBoxFrame.Height - this.AlertBox.Frame.Height));
                            this.HeaderBox.SetFrameOrigin(new PointF(headerBoxFrame.X, headerBoxFrame.Y - this.AlertBox.Frame.Height));
                        });

                    this._bannerViewModel
                        .WhenAnyValue(vm => vm.IsCloseButtonVisible)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(isCloseButtonVisible =>
                        {
                            this.AlertBoxClose.Hidden = !isCloseButtonVisible;
                        });

                    // Showing and hiding are split into two filtered streams. This one only
                    // unhides the banner and leaves the sizing to the banner-text handler.
                    this._bannerViewModel
                        .WhenAnyValue(vm => vm.IsBannerVisible)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Where(isBannerVisible => isBannerVisible)
                        .Subscribe(_ =>
                        {
                            if (this.AlertBox.Hidden)
                            {
                                this.AlertBox.Hidden = false;
                            }
                        });

                    // Reverse of the text handler, but it works from the current frames: the
                    // header's Y rises and the box grows by the banner's height, then the banner
                    // hides. The Hidden check keeps a repeated false from applying the offset
                    // twice.
                    this._bannerViewModel
                        .WhenAnyValue(vm => vm.IsBannerVisible)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Where(isBannerVisible => !isBannerVisible)
                        .Subscribe(_ =>
                        {
                            if (!this.AlertBox.Hidden)
                            {
                                this.HeaderBox.SetFrameOrigin(new PointF(this.HeaderBox.Frame.X, this.HeaderBox.Frame.Y + this.AlertBox.Frame.Height));
                                this.MyDottedOutlineBox.SetFrameSize(new SizeF(this.MyDottedOutlineBox.Frame.Width, this.MyDottedOutlineBox.Frame.Height + this.AlertBox.Frame.Height));
                                this.AlertBox.Hidden = true;
                            }
                        });
                }
            }
        }

        /// <summary>
        /// Stores the view model before touching Window. Reading Window loads the nib if it is not
        /// loaded yet, and AwakeFromNib then registers every transfer subscription against this
        /// field, so the order of these two lines matters.
        /// </summary>
        public void SetViewModel(MainWindowViewModel mainWindowViewModel)
        {
            this._mainWindowViewModel = mainWindowViewModel;
            this.Window.MyMainWindowModel = this._mainWindowViewModel;
        }

        /// <summary>
        /// Runs from every constructor before any outlet exists, so it only creates objects that
        /// need no outlets: the link factory, the window delegate and the error list controller.
        /// </summary>
        private void Initialize()
        {
            this._linkCommandFactory = new LinkCommandFactory(UserLinks.LinkFormats,
                link => { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); },
                link => { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); });
            this._mainWindowDelegate = new MainWindowDelegate();
            this.InitErrorListView();
        }

        /// <summary>
        /// Gives the delegate this controller and the view model. The model is whatever
        /// SetViewModel stored by then, and null if the window loaded first.
        /// </summary>
        public override void WindowDidLoad()
        {
            this.Window.Delegate = this._mainWindowDelegate;
            this._mainWindowDelegate.MyMainWindowController = this;
            this._mainWindowDelegate.MyMainWindowViewModel = this._mainWindowViewModel;
        }

        /// <summary>
        /// Registers the download and upload subscriptions, which read _mainWindowViewModel, so
        /// SetViewModel must have stored it. Then styles the outlets (FixUiStyles also creates the
        /// banner text view) and gives the custom views a back-reference to this controller. The
        /// two image views are unregistered as drag destinations, so they do not accept drags
        /// themselves.
        /// </summary>
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
            this.RegisterDownloadEvents();
            this.RegisterUploadEvents();
            this.FixUiStyles();
            this.Window.MyMainWindowController = this;
            this.MyMainView.MyMainWindowController = this;
            this.MyDottedOutlineBox.MyMainWindowController = this;
            this.DragImage.UnregisterDraggedTypes();
            this.DropImage.UnregisterDraggedTypes();
        }

        //Strongly typed window accessor
        public new MainWindow Window
        {
            get
            {
                // Hides the base property with a typed cast, which throws InvalidCastException if
                // the nib's window is not a MainWindow.
                return (MainWindow)base.Window;
            }
        }

        /// <summary>
        /// Null-checks each step, so it is false until a view model with a download model is set.
        /// Only Running counts here, while for uploads a Paused or Errored state also counts as
        /// current.
        /// </summary>
        public bool IsCurrentlyDownloading
        {
            get
            {
                return _mainWindowViewModel != null &&
                    _mainWindowViewModel.MyDownloadViewModel != null &&
                    _mainWindowViewModel.MyDownloadViewModel.State == ViewModels.Transfer.TransferState.Running;
            }
        }

        /// <summary>
        /// An upload counts as current in Running, Paused and Errored. A paused or errored upload
        /// therefore still keeps the download dialog closed, and UploadDownloadCancel still treats
        /// it as an upload. Completed and Cancelled do not count.
        /// </summary>
        public bool IsCurrentlyUploading
        {
            get
            {
                return _mainWindowViewModel != null &&
                    _mainWindowViewModel.MyUploadViewModel != null &&
                    (_mainWindowViewModel.MyUploadViewModel.State == ViewModels.Transfer.TransferState.Running //Actively transfering
                    || _mainWindowViewModel.MyUploadViewModel.State == ViewModels.Transfer.TransferState.Paused //Paused by the user or by a lost connection
                        || _mainWindowViewModel.MyUploadViewModel.State == ViewModels.Transfer.TransferState.Errored);
            }
        }

        /// <summary>
        /// The download wins when both report active. When neither is active the result is null,
        /// which ShowErrorWindow() then passes on to the error list.
        /// </summary>
        public TransferViewModel CurrentTransferViewModel
        {
            get
            {
                return IsCurrentlyDownloading ? this._mainWindowViewModel.MyDownloadViewModel
            : IsCurrentlyUploading ? (TransferViewModel)this._mainWindowViewModel.MyUploadViewModel
            : null;
            }
        }

        /// <summary>
        /// Set true by the pause button and cleared by the paused-branch click and on cancel. The
        /// network subscription and UploadViewModelStateChangedHandler read it.
        /// </summary>
        public bool IsUploadPausedByUser
        {
            get
            {
                return this._isUploadPausedByUser;
            }
            set
            {
                this._isUploadPausedByUser = value;
            }
        }

        /// <summary>
        /// Banner close button. It relies on _bannerViewModel, which exists only after an account
        /// has been set.
        /// </summary>
        [Action("AlertBoxCloseAction:")]
        private void AlertBoxCloseAction(NSObject sender)
        {
            this._bannerViewModel.CloseImpl();
        }

        /// <summary>
        /// Fires the click metric before the dialog, so the metric is recorded even when the dialog
        /// returns early because a transfer is current.
        /// </summary>
        [Action("DownloadEntireCloudDrive:")]
        private void DownloadEntireCloudDrive(NSObject sender)
        {
            BusinessMetrics.Fire(Diagnostics.Metrics.BusinessMetricEventName.ClickedDownload, string.Empty);
            this.OpenDownloadEntireCloudDriveDialog();
        }

        /// <summary>
        /// In Paused, the click marks the progress bar as unpaused and resumes when online, then
        /// picks a title. Other states pause the upload. A network-caused pause never changes the
        /// title, so it still reads Pause. Clicking then turns it into a user pause and offers
        /// Resume, instead of resuming the upload.
        /// </summary>
        [Action("PauseResumeButtonAction:")]
        private void PauseResumeButtonAction(NSObject sender)
        {
            if(_mainWindowViewModel.MyUploadViewModel.State == ViewModels.Transfer.TransferState.Paused)
            {
                this.IsProgressBarUploadPaused = false;
                // Resumes only when the network is up. Offline, the click only changes the flag
                // and the title below. Whether a later reconnect resumes the upload depends on the
                // flag value left here.
                if (this._mainWindowViewModel.MyUploadViewModel.IsNetworkAvailable)
                {
                    this.ToggleProgressBarOnPauseResume(false);
                    this._mainWindowViewModel.MyUploadViewModel.ResumeUpload();
                }
                this.IsUploadPausedByUser = false;
                // The title tells which pause this is. Pause means a connection loss: the user
                // flag is set and the button offers Resume. Resume means a user pause: the button
                // returns to Pause with the flag false. The comparison is against localized text,
                // so both sides must use the same key.
                if (this.PauseResumeButton.Title == I18N.Localized("PauseMW", "Pause ..."))
                {
                    this.IsUploadPausedByUser = true;
                    this.PauseResumeButton.Title = I18N.Localized("ResumeMW", "Resume ...");
                }
                else
                {
                    this.PauseResumeButton.Title = I18N.Localized("PauseMW", "Pause ...");
                }

            }
            else
            {
                // Any state other than Paused pauses the upload. The progress bar is swapped for
                // the default indicator, and the user flag below stops a reconnect from resuming
                // automatically.
                this._mainWindowViewModel.MyUploadViewModel.PauseUpload();
                this.ToggleProgressBarOnPauseResume(true);

                // show pause-upload UI
                this.IsUploadPausedByUser = true;
                this.PauseResumeButton.Title = I18N.Localized("ResumeMW", "Resume ...");
            }
        }

        [Action("UploadDownloadCancelButtonAction:")]
        private void UploadDownloadCancelButtonAction(NSObject sender)
        {
            this.UploadDownloadCancel();
        }

        /// <summary>
        /// Only hides the result box. The progress box stays hidden until the next Running handler
        /// shows it again.
        /// </summary>
        [Action("UploadDownloadResultBoxCloseAction:")]
        private void UploadDownloadResultBoxCloseAction(NSObject sender)
        {
            this.UploadDownloadResultBox.Hidden = true;
        }

        /// <summary>
        /// Open-panel route for uploads; dropped paths use DoUploadFoldersFiles instead.
        /// </summary>
        [Action("UploadFoldersFiles:")]
        private void UploadFoldersFiles(NSObject sender)
        {
            this.OpenUploadFoldersFilesDialog();
        }

        /// <summary>
        /// Runs the factory's command for the CDWebFiles link. Initialize set the factory up to
        /// open links through the system's default handler.
        /// </summary>
        [Action("ViewFilesInCloudDriveBtn:")]
        private void ViewFilesInCloudDriveBtn(NSObject sender)
        {
            this._linkCommandFactory.GetCommand(UserLink.CDWebFiles).Execute(null);
        }

        /// <summary>
        /// Assigned to the download panel's ValidateUrl; returning false keeps the panel open on
        /// that choice. A null URL is rejected without a message, and a path the user cannot write
        /// to is rejected with an error box. outError is always set to null.
        /// </summary>
        public bool NSOpenSavePanelValidate(NSSavePanel panel, NSUrl url, out NSError outError)
        {
            outError = null;
            if (url == null)
            {
                return false;
            }
            var path = url.Path;
            if (!NSFileManager.DefaultManager.IsWritableFile(path))
            {
                MessageBoxHelpers.Error(I18N.Localized("NoPermissionDownloadFolderHeaderMW", "Download Folder ..."),
                    I18N.Localized("NoPermissionDownloadFolderMW", "No Permissions ..."));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Restores the idle prompt only once MyDottedBox reports that no drag is in progress.
        /// ShowDropFilesBox is its mirror and shows the drop box only during a drag. Each method
        /// leaves the views unchanged in the other case.
        /// </summary>
        public void HideDropFilesBox()
        {
            if (!this.MyDottedBox.DraggingFiles)
            {
                this.DragImage.Hidden = false;
                this.DragFilesAndFoldersTxt.Hidden = false;
                this.OrTxt.Hidden = false;
                this.UploadFilesButton.Hidden = false;
                this.DropFilesBox.Hidden = true;
            }
        }

        public void ShowDropFilesBox()
        {
            if (this.MyDottedBox.DraggingFiles)
            {
                this.DragImage.Hidden = true;
                this.DragFilesAndFoldersTxt.Hidden = true;
                this.OrTxt.Hidden = true;
                this.UploadFilesButton.Hidden = true;
                this.DropFilesBox.Hidden = false;
            }
        }

        /// <summary>
        /// Shows an alert when there is no internet connection for downloads or uploads
        /// </summary>
        public void ShowNetworkAlert()
        {    
            // The flag stops a second network alert from stacking on the first;
            // NetworkAlertCallback clears it when the dialog closes.
            if (!_isNetworkAlertShown)
            {
                this._isNetworkAlertShown = true;
                MessageBoxHelpers.NetworkAlert(NetworkAlertCallback);
            }
        }

        private void NetworkAlertCallback()
        {
            this._isNetworkAlertShown = false;
        }

        /// <summary>
        /// Opens at most one over-quota dialog at a time, firing the seen-popup metric once per
        /// dialog actually shown.
        /// </summary>
        public void ShowOverQuotaAlert()
        {
            if (!this._isOverQuotaPopUpShown)
            {
                this._isOverQuotaPopUpShown = true;
                BusinessMetrics.Fire(BusinessMetricEventName.CustomerSawOverQuotaPopUp, "OverQuotaPopUp");
                string message;
                // The wording depends on IsUnlimitedPhotos, because an unlimited-photos plan can
                // still take photos when storage runs out.
                if (_mainWindowViewModel.MyUploadViewModel.IsUnlimitedPhotos)
                {
                    message = I18N.Localized("OverQuotaDialogBoxUnlimitedPhotosMW", "You cannot upload videos and files because you are out of storage. Photos will continue ...");
                }
                else
                {
                    message = I18N.Localized("OverQuotaDialogBoxNotUnlimitedPhotosMW", "You are out of storage. Upgrade your plan ...");
                }
                var buttons = new[]
                {
                    I18N.Localized("OKGL", "OK"),
                    I18N.Localized("ManageStorageMenuItemMM", "Manage Storage  ...")
                };
                // The response callback records Manage Storage clicks and clears the flag for any
                // answer, so the next over-quota event can show the dialog again.
                MessageBoxHelpers.OverQuotaUploadAlert(message, buttons, response =>
                {
                    if (response == OverQuotaDialogResponse.ManageStorage)
                    {
                        BusinessMetrics.Fire(BusinessMetricEventName.CustomerClickedManageStorageFromPopUp, "CustomerClickedManageStorageFromPopUp");
                    }
                    this._isOverQuotaPopUpShown = false;
                }
                );
            }
        }

        /// <summary>
        /// Shown for the upload model's skipped photo-library error and guarded like the other
        /// alerts. The last lambda clears the flag when the dialog is dismissed.
        /// </summary>
        private void ShowSkippingiPhotoAlert()
        {
            if (!this._isSkippingiPhotoErrorPopUpShown)
            {
                this._isSkippingiPhotoErrorPopUpShown = true;
                MessageBoxHelpers.iPhotoLibraryUploadAlert(
                    I18N.Localized("SkippingiPhotoHeaderMW", "iPhoto library files can not ..."),
                    I18N.Localized("SkippingiPhotoInfoMW", "To upload, open iPhoto ..."),
                    new[]
                    {
                        I18N.Localized("OKGL", "OK"),
                        I18N.Localized("LearnMoreMW", "Learn More  ...")
                    },
                    () => this._isSkippingiPhotoErrorPopUpShown = false);
            }
        }

        /// <summary>
        /// Shown when the upload model flags a root-directory upload; the callback clears the flag
        /// on dismissal.
        /// </summary>
        private void ShowRootDirectoryUploadAlert()
        {
            if (!this._isRootDirectoryUploadPopUpShown)
            {
                this._isRootDirectoryUploadPopUpShown = true;
                MessageBoxHelpers.RootDirectoryUploadAlert(I18N.Localized("RootDirectoryAlertDialogHeaderMW", "Cannot Upload Files ..."),
                I18N.Localized("RootDirectoryAlertDialogMessageMW", "Cloud Drive does not support ..."),
                I18N.Localized("OKGL", "OK"),
                () => this._isRootDirectoryUploadPopUpShown = false);
            }
        }

        /// <summary>
        /// Refuses while any transfer is current, including a paused or errored upload.
        /// </summary>
        public void OpenDownloadEntireCloudDriveDialog()
        {
            if (IsCurrentlyDownloading || IsCurrentlyUploading)
            {
                return;
            }

            var panel = new NSOpenPanel();
            panel.CanCreateDirectories = true;
            panel.CanChooseFiles = false;
            panel.CanChooseDirectories = true;
            panel.ValidateUrl = NSOpenSavePanelValidate;
            panel.Center();
            // A RunModal result of 1 is the panel's OK response; any other result leaves the
            // download model untouched.
            int clicked = panel.RunModal();
            if (clicked == 1)
            {
                var urls = panel.Urls;
                // Uses the first selected URL, or the panel's current directory when nothing is
                // selected. GetFolderPath may add a subfolder for protected paths and returns null
                // when the folder cannot be created, so DestinationPath can end up null.
                // DestinationPath is set before Start runs.
                var downloadDestination = GetFolderPath(urls != null && urls.Any() ? urls[0].Path : panel.DirectoryUrl.Path);
                _mainWindowViewModel.MyDownloadViewModel.DestinationPath = downloadDestination;
                _mainWindowViewModel.MyDownloadViewModel.Start.Execute(null);
            }
        }

        /// <summary>
        /// Only a running download blocks this; a current upload does not. Offline, the user gets
        /// the network alert and no panel. When over quota without either unlimited plan, the quota
        /// alert fires and the panel never opens.
        /// </summary>
        public void OpenUploadFoldersFilesDialog()
        {
            if (IsCurrentlyDownloading)
            {
                return;
            }
            if (_mainWindowViewModel.MyUploadViewModel.IsNetworkAvailable)
            {
                if (!_mainWindowViewModel.MyUploadViewModel.IsUnlimitedEverything &&
                    !_mainWindowViewModel.MyUploadViewModel.IsUnlimitedPhotos &&
                    this._accountViewModel.QuotaState == AccountQuotaStates.Over)
                {
                    // Setting the flag to true fires the IsUploadOnOverQuotaErrorOccurred
                    // subscription in RegisterUploadEvents, which shows the over-quota alert.
                    // Resetting it to false straight away lets the next over-quota attempt raise a
                    // fresh true change; left true, a second assignment of true would not notify.
                    this._mainWindowViewModel.MyUploadViewModel.IsUploadOnOverQuotaErrorOccurred = true;
                    this._mainWindowViewModel.MyUploadViewModel.IsUploadOnOverQuotaErrorOccurred = false;
                    return;
                }

                // The metric fires only after the network and quota checks pass.
                BusinessMetrics.Fire(Diagnostics.Metrics.BusinessMetricEventName.ButtonClicked, "Upload");

                // Open Select file dialog
                var panel = new NSOpenPanel();
                panel.Center();
                panel.CanCreateDirectories = true;
                panel.CanChooseFiles = true;
                panel.CanChooseDirectories = true;
                panel.AllowsMultipleSelection = true;

                int clicked = panel.RunModal();
                if (clicked == 1)
                {
                    // A deferred query that yields each selected URL's relative path as a string;
                    // ToArray materialises it when the command runs.
                    var urls = from item in panel.Urls
                               select item.RelativePath.ToString();
                    //Disables the download button
                    this.DownloadEntireCloudDriveButton.AlphaValue = 0.3f;
                    this.DownloadEntireCloudDriveButton.Enabled = false;
                    _mainWindowViewModel.MyUploadViewModel.SelectFolderAndUploadCommand.Execute(urls.ToArray());
                }
            }
            else
            {
                this.ShowNetworkAlert();
            }
        }

        /// <summary>
        /// Cancel button action, which asks for cancellation confirmation, cancels download/upload process and resets the UI back to default state
        /// </summary>
        public void UploadDownloadCancel()
        {
            // The helper receives both transfer states and returns whether the user confirmed.
            bool confirmCancel = MessageBoxHelpers.CancelUploadDownloads(this._mainWindowViewModel.MyDownloadViewModel.State, this._mainWindowViewModel.MyUploadViewModel.State, CancelUploadDownloadsMsgTypes.UserCanceled);

            //Hitting the cancel button when the error modal is open can cause the app to crash, so don't attempt if that modal is already open
            if (!confirmCancel || !this.UploadDownloadResultBox.Hidden)
            {
                return;
            }

            if (IsCurrentlyDownloading)
            {
                _mainWindowViewModel.MyDownloadViewModel.Cancel.Execute(null);
            }
            else if (IsCurrentlyUploading)
            {
                // State is set to Cancelled before the command runs, which raises the Cancelled
                // change handled in RegisterUploadEvents. From here on IsCurrentlyUploading is
                // false.
                this._mainWindowViewModel.MyUploadViewModel.State = TransferState.Cancelled;
                this._mainWindowViewModel.MyUploadViewModel.Cancel.Execute(null);
            }

            //Reset button enabled states
            this.EnableUploadDownloadButtons();
        }

        /// <summary>
        /// Entry point for dropped paths. Only a running download blocks it, and the download
        /// button is dimmed before the command runs.
        /// </summary>
        public void DoUploadFoldersFiles(string[] urls)
        {
            if (IsCurrentlyDownloading)
            {
                return;
            }

            //Disables the download button
            this.DownloadEntireCloudDriveButton.AlphaValue = 0.3f;
            this.DownloadEntireCloudDriveButton.Enabled = false;
            var uploadViewModel = this._mainWindowViewModel.MyUploadViewModel;
            // Dropped paths go through DropPathsCommand with InitiationMethod Dragged; picked
            // paths go through SelectFolderAndUploadCommand.
            uploadViewModel.InitiationMethod = UploadInitiationMethod.Dragged;
            uploadViewModel.DropPathsCommand.Execute(urls);
        }

        /// <summary>
        /// Generates a friendly folder path between known protected folders e.g., Desktop and
        /// downloads friendly folders
        /// </summary>
        /// <param name="path">Folder path let</param>
        /// <returns>A friendly path for common protected folders, or the original path</returns>
        public static string GetFolderPath(string path)
        {
            // Only an exact string match with an entry of Constants.ProtectedDirectories gets a
            // fixed subfolder appended, so the same path with an extra trailing separator passes
            // through unchanged. The folder is created if missing. Any exception from the check or
            // the creation returns null instead of a path.
            var friendlyPath = path;
            if (Constants.ProtectedDirectories.Contains(path))
            {
                friendlyPath = System.IO.Path.Combine(path, "Cloud Drive Downloads");
            }
            try
            {
                if (!System.IO.Directory.Exists(friendlyPath))
                {
                    System.IO.Directory.CreateDirectory(friendlyPath);
                }
            }
            catch
            {
                return null;
            }
            return friendlyPath;
        }

        /// <summary>
        /// Displays the results of the Cancelled uploaded files and files
        /// </summary>
        public void ShowUploadCancelledResultMessage()
        {
            //Show the message
            UploadViewModel uploadViewModel = this._mainWindowViewModel.MyUploadViewModel;
            // Both branches format the same arguments: {0} is successful plus skipped and {1} the
            // file total, for example 7 and 10. Both use the success icon. Only the error branch
            // passes ShowUploadErrorModal, so clicking a non-URL link opens the upload error list.
            string localizationString;
            if (uploadViewModel.ErrorCount == 0)
            {
                localizationString = "UploadCancelledNoticeWithoutErrorsMW";
                var message = String.Format(I18N.Localized(localizationString, "Your transfer was cancelled/completed..."), uploadViewModel.SuccessfulTransfersAndSkippedTransfers, uploadViewModel.FileTotal);
                ShowTransferResultMessage(message, Constants.UploadDownloadSuccessIconFilename);
            }
            else
            {
                localizationString = "UploadCancelledNoticeWithErrorsMW";
                var message = String.Format(I18N.Localized(localizationString, "Your transfer was cancelled/completed..."), uploadViewModel.SuccessfulTransfersAndSkippedTransfers, uploadViewModel.FileTotal);
                ShowTransferResultMessage(message, Constants.UploadDownloadSuccessIconFilename, this.ShowUploadErrorModal);
            }

            this.EnableUploadDownloadButtons();
        }

        /// <summary>
        /// Shows the result after an upload completes and then re-enables the buttons. With errors,
        /// the text starts with UploadIncompleteXofY and adds localized link lines, with the
        /// add-storage line only after an account over-quota error. Non-URL links then open the
        /// upload error list.
        /// </summary>
        public void ShowUploadCompleteResultMessage()
        {
            //Show the message
            UploadViewModel uploadViewModel = this._mainWindowViewModel.MyUploadViewModel;
            if (uploadViewModel.ErrorCount > 0)
            {
                var textSb = new StringBuilder(DisplayTextConverter.UploadIncompleteXofY(_mainWindowViewModel.MyUploadViewModel));
                textSb.Append(System.Environment.NewLine);
                if (uploadViewModel.IsAccountOverQuotaErrorOccurred)
                {
                    textSb.Append(I18N.Localized("TransferErrorUploadMessageLinkAddStorageMW", "Add more storage ..."));
                }
                textSb.Append(I18N.Localized("TransferErrorUploadMessageLinkViewErrorsMW", "View Errors ..."));
                textSb.Append(I18N.Localized("TransferErrorUploadMessageLinkViewFilesPhotosMW", "View Files ..."));
                ShowTransferResultMessage(textSb.ToString(), Constants.UploadDownloadErrorIconFilename, this.ShowUploadErrorModal);
            }
            else
            {
                string localizationString;
                // Without errors the key follows FileTotal: 1 gives the single form, anything
                // above 1 the plural form, and 0 or less the zero form.
                if (uploadViewModel.FileTotal == 1)
                {
                    localizationString = "UploadCompletedNoticeWithoutErrorsSingleMW";
                }
                else if (uploadViewModel.FileTotal > 1)
                {
                    localizationString = "UploadCompletedNoticeWithoutErrorsPluralMW";
                }
                else
                {
                    localizationString = "UploadCompletedNoticeWithoutErrorsZeroMW";
                }
                var message = String.Format(I18N.Localized(localizationString, "Your transfer was cancelled/completed..."), uploadViewModel.SuccessfulTransfersAndSkippedTransfers, uploadViewModel.FileTotal);
                ShowTransferResultMessage(message, Constants.UploadDownloadSuccessIconFilename);
            }
            this.EnableUploadDownloadButtons();
        }

        /// <summary>
        /// Displays the results of the Cancelled Downloads
        /// </summary>
        public void ShowDownloadCancelledResultMessage()
        {
            //Show the message
            var downloadViewModel = this._mainWindowViewModel.MyDownloadViewModel;
            // Same shape as the upload version, with DestinationPath passed as a third format
            // argument {2}.
            string localizationString;
            if (downloadViewModel.ErrorCount == 0)
            {
                localizationString = "DownloadCancelledNoticeWithoutErrorsMW";
                var message = String.Format(I18N.Localized(localizationString, "Your transfer was cancelled/completed..."), downloadViewModel.SuccessfulTransfersAndSkippedTransfers, downloadViewModel.FileTotal, downloadViewModel.DestinationPath);
                ShowTransferResultMessage(message, Constants.UploadDownloadSuccessIconFilename);
            }
            else
            {
                localizationString = "DownloadCancelledNoticeWithErrorsMW";
                var message = String.Format(I18N.Localized(localizationString, "Your transfer was cancelled/completed..."), downloadViewModel.SuccessfulTransfersAndSkippedTransfers, downloadViewModel.FileTotal, downloadViewModel.DestinationPath);
                ShowTransferResultMessage(message, Constants.UploadDownloadSuccessIconFilename, ShowDownloadErrorModal);
            }
            this.EnableUploadDownloadButtons();
        }

        /// <summary>
        /// With errors, the text is two formatted lines. Each line gets successful plus skipped,
        /// the total and the destination, so either localized string may use any of the three.
        /// </summary>
        public void ShowDownloadCompleteResultMessage()
        {
            //Show the message
            DownloadViewModel downloadViewModel = this._mainWindowViewModel.MyDownloadViewModel;
            if (downloadViewModel.ErrorCount > 0)
            {
                StringBuilder textSb = new StringBuilder();
                textSb.Append(string.Format(I18N.Localized("DownloadCompletedNoticeWithErrors1MW", "{0} of {1} items were downloaded. ..."), downloadViewModel.SuccessfulTransfersAndSkippedTransfers, downloadViewModel.FileTotal, downloadViewModel.DestinationPath));
                textSb.Append(System.Environment.NewLine);
                textSb.Append(string.Format(I18N.Localized("DownloadCompletedNoticeWithErrors2MW", "[View Errors][Callback] | [Open Downloads.]({2}) ..."), downloadViewModel.SuccessfulTransfersAndSkippedTransfers, downloadViewModel.FileTotal, downloadViewModel.DestinationPath));
                ShowTransferResultMessage(textSb.ToString(), Constants.UploadDownloadErrorIconFilename, ShowDownloadErrorModal);
            }
            else
            {
                string localizationString;
                //Check # files downloaded to improve text readability
                if (downloadViewModel.FileTotal == 1)
                {
                    localizationString = "DownloadCompletedNoticeWithoutErrorsSingleMW";
                }
                else if (_mainWindowViewModel.MyDownloadViewModel.FileTotal > 1)
                {
                    localizationString = "DownloadCompletedNoticeWithoutErrorsPluralMW";
                }
                else
                {
                    localizationString = "DownloadCompletedNoticeWithoutErrorsZeroMW";
                }
                var message = String.Format(I18N.Localized(localizationString, "Your transfer was cancelled/completed..."), downloadViewModel.SuccessfulTransfersAndSkippedTransfers, downloadViewModel.FileTotal, downloadViewModel.DestinationPath);
                ShowTransferResultMessage(message, Constants.UploadDownloadSuccessIconFilename);
            }
            this.EnableUploadDownloadButtons();
        }

        /// <summary>
        /// Besides dimming both buttons to 0.3 alpha, it swaps the drag prompt for its disabled
        /// text and blanks the or label. EnableUploadDownloadButtons undoes each of these, so the
        /// two have to stay paired.
        /// </summary>
        private void DisableUploadDownloadButtons()
        {
            //Disables the download/upload buttons during download/upload process
            this.DownloadEntireCloudDriveButton.AlphaValue = 0.3f;
            this.DownloadEntireCloudDriveButton.Enabled = false;
            this.UploadFilesButton.AlphaValue = 0.3f;
            this.UploadFilesButton.Enabled = false;
            this.FixUIDragFilesAndFoldersDisabled();
        }

        /// <summary>
        /// Restores full alpha and rebuilds the drag prompt and the or label that
        /// FixUIDragFilesAndFoldersDisabled blanked.
        /// </summary>
        private void EnableUploadDownloadButtons()
        {
            //Enables the download/upload buttons once the download/upload process ends
            this.DownloadEntireCloudDriveButton.AlphaValue = 1f;
            this.DownloadEntireCloudDriveButton.Enabled = true;
            this.UploadFilesButton.AlphaValue = 1f;
            this.UploadFilesButton.Enabled = true;
            this.FixUIDragFilesAndFolders();
            this.FixUIOrTxt();
        }

        /// <summary>
        /// Replaces the progress box with the result box and renders message as linked text with
        /// the given icon. linkClicked is optional and handles clicks on links that do not carry a
        /// URL.
        /// </summary>
        public void ShowTransferResultMessage(string message, string iconFilename, Func<NSTextView, NSUrl, uint, bool> linkClicked = null)
        {
            UploadDownloadResultBoxMessage.BackgroundColor = NSColor.Clear;
            UploadDownloadResultBoxMessage.LinkTextAttributes = new NSStringAttributes()
                .Underline(NSUnderlineStyle.Single)
                .ForegroundColor(UploadDownloadResultBoxMessage.TextColor)
                .BackgroundColor(NSColor.Clear)
                .Font(UploadDownloadResultBoxMessage.Font)
                .Cursor(NSCursor.PointingHandCursor).Dictionary;
            // A link with a non-empty URL returns false, so the text view handles it the standard
            // way. Any other link goes to linkClicked when one was supplied; without one the click
            // is reported as handled and nothing happens.
            UploadDownloadResultBoxMessage.LinkClicked = (sender, linkObj, charIndex) =>
            {
                var url = linkObj as NSUrl;
                if (url != null && !url.IsNullOrEmpty())
                {
                    return false;
                }
                else if (linkClicked != null)
                {
                    return linkClicked(sender, url, charIndex);
                }
                return true;
            };
            UploadDownloadResultBoxMessage.SetAttributedValue(new NSAttributedString(message).ConvertToLinkedString().AddAttributes(new NSStringAttributes().Underline(NSUnderlineStyle.None)));
            UploadDownloadResultBoxIcon.Image = new NSImage(iconFilename);
            // Centers the message vertically in the result box. With a box height of 60 and a
            // message height of 20, the message's Y becomes (60 - 20) / 2 = 20.
            UploadDownloadResultBoxMessage.SetFrameOrigin(new PointF(UploadDownloadResultBoxMessage.Frame.X, (this.UploadDownloadResultBox.Frame.Height - UploadDownloadResultBoxMessage.Frame.Height) / 2));
            // UploadDownloadCancel checks this box's Hidden state and refuses to cancel while a
            // result is shown.
            this.UploadDownloadBox.Hidden = true;
            this.UploadDownloadResultBox.Hidden = false;
        }

        /// <summary>
        /// Builds the localization key from action, the transfer kind and a count form. For
        /// example, action Cancelled with an UploadViewModel and one successful or skipped item
        /// gives CancelledUploadSingularResultBoxMsgMW. The count text fills {0} and
        /// DestinationPath fills {1}.
        /// </summary>
        private string GenerateTransferResultMessage(TransferViewModel transferViewModel, string action)
        {
            var countMessage = GenerateResultCountMessage(transferViewModel);
            var title = $"{action}{(transferViewModel is UploadViewModel ? "Upload" : "Download")}{(transferViewModel.SuccessfulTransfersAndSkippedTransfers == 0 ? "ZeroResultBoxMsgMW" : transferViewModel.SuccessfulTransfersAndSkippedTransfers == 1 ? "SingularResultBoxMsgMW" : "PluralResultBoxMsgMW")}";
            return string.Format(I18N.Localized(title, "Your transfer was cancelled/completed..."), countMessage, transferViewModel.DestinationPath);
        }

        /// <summary>
        /// Generates the display message for number of transfered files (i.e. "ValueA of ValueB")
        /// </summary>
        /// <param name="vm">Upload/Download view model</param>
        /// <returns>The display message</returns>
        private string GenerateResultCountMessage(TransferViewModel vm)
        {
            // A partial count shows as two numbers and a full count as one: 7 of 10 formats both
            // values, while 10 of 10 returns just 10.
            return vm.SuccessfulTransfersAndSkippedTransfers != vm.FileTotal ?
                string.Format(I18N.Localized("UploadDownloadResultBoxCountMW", "{0} of {1}"),
                    vm.SuccessfulTransfersAndSkippedTransfers,
                    vm.FileTotal) :
                vm.SuccessfulTransfersAndSkippedTransfers.ToString();
        }

        /// <summary>
        /// Runs once from AwakeFromNib. FixBanner has to run here because it creates the banner
        /// text view that the AccountViewModel setter writes into. The progress box starts hidden
        /// and the pause button starts titled Pause.
        /// </summary>
        private void FixUiStyles()
        {
            this.FixFooterUiStyles();

            Window.BackgroundColor = NSColor.White;
            FixUIDragFilesAndFolders();
            FixUIDropFilesAndFolders();
            this.FixUIOrTxt();
            this.FixCurrentUploadTxt();
            this.FixUpperButtonStyles();
            FixUploadButtonStyle();
            this.FixUploadDownloadBoxStyles();
            this.FixErrorCountLink();
            FixBanner();
            PauseResumeButton.Title = I18N.Localized("PauseMW", "Pause ...");
            Window.Title = I18N.Localized("TitleMW", "SolraBex ...");
            this.UploadDownloadBox.Hidden = true;
            this.UploadDownloadCancelButton.Title = I18N.Localized("CancelMenuItemMM", "Cancel ...");
        }

        /// <summary>
        /// Replaces the banner's content with a vertically centered text view whose background
        /// matches the box's fixed fill colour.
        /// </summary>
        private void FixBanner()
        {
            AlertBox.ContentViewMargins = new SizeF(30, 12);
            // Widens the box by 15 and shifts it left by 15, so the right edge stays put: X 20 and
            // width 400 become X 5 and width 415, and the right edge stays at 420.
            AlertBox.Frame = new RectangleF(AlertBox.Frame.X - 15, AlertBox.Frame.Y, AlertBox.Frame.Width + 15, AlertBox.Frame.Height);
            _alertBoxMessageTextView = new VerticallyCenteredTextView();
            AlertBox.ContentView = _alertBoxMessageTextView;
            AlertBox.FillColor = NSColor.FromDeviceRgba(0.11372549f, 0.4392157f, 0.98039216f, 1);
            _alertBoxMessageTextView.TextColor = NSColor.White;
            _alertBoxMessageTextView.BackgroundColor = AlertBox.FillColor;
        }

        /// <summary>
        /// Init the bottom PrimeMessagingTextView
        /// </summary>
        private void FixFooterUiStyles()
        {
            // PathForResource returns null when the bundle has no .lproj folder for the language,
            // and the English folder is used in that case.
            var nsBundle = NSBundle.MainBundle.PathForResource(Configuration.Items.LocaleConfiguration.Language.TwoLetterISOLanguageName, "lproj") ?? NSBundle.MainBundle.PathForResource("en", "lproj");

            // Checking for Canadian user because resource images for English Canada customers should be English US and not English Canada
            if (Configuration.UserInfo.AuthCountry.Equals("CA"))
            {
                var enBundle = NSBundle.MainBundle.PathForResource("en", "lproj");
                using (var enUsBundle = NSBundle.FromPath(enBundle))
                {
                    this.AmazonPrimeLogo.Image = new NSImage(enUsBundle.PathForImageResource(Constants.AmazonPrimeLogoFilename));
                }
            }
            else
            {
                using (var bundle = NSBundle.FromPath(nsBundle))
                {
                    this.AmazonPrimeLogo.Image = new NSImage(bundle.PathForImageResource(Constants.AmazonPrimeLogoFilename));
                }
            }

            // Footer text in the centered attributes built by the constructors; SizeToFit below
            // then takes its width from this text.
            PrimeMessagingTxt.AttributedStringValue = new NSAttributedString(I18N.Localized("PrimeMessageMW", "Free Unlimited for Prime Message ..."), this.standardMessagingTxtAttributes);

            this.FixNSTextViewHyperLink(LearnMoreTextView, I18N.Localized("LearnMoreMW", "View Files in Cloud Drive  ..."), NSTextAlignment.Left, UserLink.LearnMorePrime);
            this.PrimeMessagingTxt.SizeToFit();
            var messageContainer = this.PrimeMessagingTxt.Superview;
            // Centers the message in its container: a container width of 600 and a text width of
            // 200 give X = 300 - 100 = 200.
            this.PrimeMessagingTxt.Frame = new RectangleF(messageContainer.Frame.Width / 2 - this.PrimeMessagingTxt.Frame.Width / 2,
                this.PrimeMessagingTxt.Frame.Y,
                this.PrimeMessagingTxt.Frame.Width,
                this.PrimeMessagingTxt.Frame.Height);
            // The logo sits 10 points left of the text. With the text at X 200 and a logo 40 wide,
            // the logo's X becomes 200 - 10 - 40 = 150.
            this.AmazonPrimeLogo.Frame = new RectangleF(this.PrimeMessagingTxt.Frame.X - 10 - this.AmazonPrimeLogo.Frame.Width,
                this.AmazonPrimeLogo.Frame.Y,
                this.AmazonPrimeLogo.Frame.Width,
                this.AmazonPrimeLogo.Frame.Height);
            NSView learnMoreContainer = this.LearnMoreTextView.Superview;
            this.LearnMoreTextView.SizeToFit();
            // Moves the learn-more container so it starts exactly at the message's right edge; in
            // the example above that is 200 + 200 = 400.
            learnMoreContainer.Frame = new RectangleF(this.PrimeMessagingTxt.Frame.X + this.PrimeMessagingTxt.Frame.Width,
                learnMoreContainer.Frame.Y,
                learnMoreContainer.Frame.Width,
                learnMoreContainer.Frame.Height);
        }

        /// <summary>
        /// Restores the label text blanked by FixUIDragFilesAndFoldersDisabled, then restyles it
        /// from that value. This is why EnableUploadDownloadButtons calls it.
        /// </summary>
        private void FixUIOrTxt()
        {
            var orTxtAttrs = new NSStringAttributes
            {
                ForegroundColor = Constants.PrimaryFontColor,
                Font = NSFont.SystemFontOfSize(Constants.StandardTxtSizeMainWindow),
                ParagraphStyle = new NSMutableParagraphStyle() { Alignment = NSTextAlignment.Center }
            };
            OrTxt.StringValue = I18N.Localized("OrMW", "or ...");
            OrTxt.AttributedStringValue = new NSAttributedString(OrTxt.StringValue, orTxtAttrs);
        }

        private void FixCurrentUploadTxt()
        {
            UploadDownloadCurentText.TextColor = Constants.LightGrayFontColor;
        }

        /// <summary>
        /// Init UI drag files and folders text
        /// </summary>
        private void FixUIDragFilesAndFolders()
        {
            var dragFilesAndFoldersAttrs = new NSStringAttributes
            {
                ForegroundColor = Constants.PrimaryFontColor,
                Font = NSFont.SystemFontOfSize(Constants.DragFilesAndFolderFontTxtSize),
                ParagraphStyle = new NSMutableParagraphStyle() { Alignment = NSTextAlignment.Center }
            };

            this.DragFilesAndFoldersTxt.AttributedStringValue = new NSAttributedString(this.DragFilesAndFoldersTxt.StringValue, dragFilesAndFoldersAttrs);
            this.DragFilesAndFoldersTxt.StringValue = I18N.Localized("DragFilesMW", "Drag Files and Folders ...");
            // Undoes the disabled variant: the drag image goes back to full alpha and is enabled
            // again.
            this.DragImage.AlphaValue = 1.0f;
            this.DragImage.Enabled = true;
        }

        private void FixUIDropFilesAndFolders()
        {
            var dropFilesAndFoldersAttrs = new NSStringAttributes
            {
                ForegroundColor = Constants.PrimaryFontColor,
                Font = NSFont.SystemFontOfSize(Constants.DropFilesAndFolderFontTxtSize),
                ParagraphStyle = new NSMutableParagraphStyle() { Alignment = NSTextAlignment.Center }
            };

            // The custom box type lets the drop box use its own border and fill settings instead
            // of the system style.
            this.DropFilesBox.BoxType = NSBoxType.NSBoxCustom;
            this.DropFilesAndFoldersTxt.AttributedStringValue = new NSAttributedString(this.DropFilesAndFoldersTxt.StringValue, dropFilesAndFoldersAttrs);
            this.DropFilesAndFoldersTxt.StringValue = I18N.Localized("DropFilesMW", "Drop Files anywhere ...");
        }

        /// <summary>
        /// Disabled counterpart of FixUIDragFilesAndFolders, used while a transfer runs;
        /// EnableUploadDownloadButtons reverses it.
        /// </summary>
        private void FixUIDragFilesAndFoldersDisabled()
        {
            var dragFilesAndFoldersAttrs = new NSStringAttributes
            {
                ForegroundColor = Constants.PrimaryFontColor,
                Font = NSFont.SystemFontOfSize(Constants.DragFilesAndFolderFontTxtSize),
                ParagraphStyle = new NSMutableParagraphStyle() { Alignment = NSTextAlignment.Center }
            };
            // Blanks the or label; FixUIOrTxt writes it back.
            this.OrTxt.StringValue = string.Empty;
            this.DragFilesAndFoldersTxt.AttributedStringValue = new NSAttributedString(this.DragFilesAndFoldersTxt.StringValue, dragFilesAndFoldersAttrs);
            this.DragFilesAndFoldersTxt.StringValue = I18N.Localized("DragFilesDisabledMW", "Uploading is disabled ...");
            this.DragImage.AlphaValue = 0.3f;
            this.DragImage.Enabled = false;
        }

        /// <summary>
        /// Also runs after each account-usage change, because setting a new Title replaces the
        /// attributed title and loses its colour. Both attributed titles are rebuilt from the
        /// current ones and recoloured.
        /// </summary>
        private void FixUpperButtonStyles()
        {
            this.ViewFilesInCloudDriveButton.Title = I18N.Localized("ViewFilesMW", "View Files in Cloud Drive  ...");
            var downloadAnchor = new NSMutableAttributedString(this.DownloadEntireCloudDriveButton.AttributedTitle);
            var viewAnchor = new NSMutableAttributedString(this.ViewFilesInCloudDriveButton.AttributedTitle);
            downloadAnchor.AddAttributes(new NSStringAttributes { ForegroundColor = Constants.StandardTxtColorMainWindow });
            viewAnchor.AddAttributes(new NSStringAttributes { ForegroundColor = Constants.StandardTxtColorMainWindow });
            this.DownloadEntireCloudDriveButton.Cursor = NSCursor.PointingHandCursor;
            this.DownloadEntireCloudDriveButton.AttributedTitle = downloadAnchor;
            this.ViewFilesInCloudDriveButton.Cursor = NSCursor.PointingHandCursor;
            this.ViewFilesInCloudDriveButton.AttributedTitle = viewAnchor;
            this.ViewFilesInCloudDriveButton.NormalColor = Constants.LightGrayFontHoverColor;
            this.ViewFilesInCloudDriveButton.HoverColor = Constants.PrimaryFontColor;
            this.ViewFilesInCloudDriveButton.ClickColor = Constants.StandardTxtColorMainWindow;
            this.ViewFilesInCloudDriveButton.DisabledColor = Constants.LightGrayFontDisabledColor;
            this.DownloadEntireCloudDriveButton.NormalColor = Constants.LightGrayFontHoverColor;
            this.DownloadEntireCloudDriveButton.HoverColor = Constants.PrimaryFontColor;
            this.DownloadEntireCloudDriveButton.ClickColor = Constants.StandardTxtColorMainWindow;
            this.DownloadEntireCloudDriveButton.DisabledColor = Constants.LightGrayFontDisabledColor;

            this.DownloadEntireCloudDriveButton.SizeToWidthRight();
            this.ViewFilesInCloudDriveButton.SizeToWidthLeft();

        }

        private void FixUploadButtonStyle()
        {
            this.UploadFilesButton.Title = I18N.Localized("UploadSelectFilesAndFoldersButtonMW", "Select files and folders ...");
            this.UploadFilesButton.FontColor = Constants.PrimaryFontColor;
            this.UploadFilesButton.NormalColor = Constants.SecondaryButtonNormal;
            this.UploadFilesButton.HoverColor = Constants.SecondaryButtonHover;
            this.UploadFilesButton.ClickColor = Constants.SecondaryButtonClick;
            this.UploadFilesButton.DisabledColor = Constants.SecondaryButtonDisabled;
        }

        private void FixUploadDownloadBoxStyles()
        {
            this.UploadDownloadResultBoxButton.Cursor = NSCursor.PointingHandCursor;
        }

        /// <summary>
        /// Writes displayText into the view's text storage as a single link to the factory's URL
        /// for userLink, underlined, grey and in the requested alignment.
        /// </summary>
        private void FixNSTextViewHyperLink(NSTextView view, string displayText, NSTextAlignment alignment, UserLink userLink)
        {
            NSTextStorage ts = view.TextStorage;
            var disclaimer = new NSMutableAttributedString(displayText);
            var disclaimerAttributes = new NSStringAttributes()
                .Underline(NSUnderlineStyle.Single)
                .Link(this._linkCommandFactory.GetUrl(userLink))
                .ForegroundColor(Constants.LightGrayFontHoverColor)
                .Font(NSFont.SystemFontOfSize(Constants.StandardTxtSizeMainWindow));
            var paraStyle = new NSMutableParagraphStyle()
            {
                Alignment = alignment
            };
            ts.SetString(disclaimer.AddAttributes(disclaimerAttributes.ParagraphStyle(paraStyle)));

            NSStringAttributes linkAttributes = new NSStringAttributes()
                .ForegroundColor(Constants.LightGrayFontHoverColor)
                .Cursor(NSCursor.PointingHandCursor);
            // Replaces the text view's default link styling so the link keeps the grey colour and
            // shows a pointing-hand cursor.
            view.LinkTextAttributes = linkAttributes.Dictionary;
        }

        /// <summary>
        /// The link text is shown in bold validation red with a pointing-hand cursor.
        /// </summary>
        private void FixErrorCountLink()
        {
            var text = new NSAttributedString(I18N.Localized("ErrorsOccurredLinkMW", "Details ...")).ConvertToLinkedString().AddAttributes(new NSStringAttributes().ForegroundColor(Constants.ValidationErrorRed).Font(NSFont.BoldSystemFontOfSize(Constants.StandardTxtSizeMainWindow)));
            this.ErrorCountLink.LinkTextAttributes = new NSStringAttributes().Cursor(NSCursor.PointingHandCursor).Dictionary;
            this.ErrorCountLink.SetAttributedValue(text);
            // Same click rule as the result box: a link with a non-empty URL is left to the text
            // view, and anything else opens the error window for CurrentTransferViewModel.
            this.ErrorCountLink.LinkClicked = (sender, linkObj, charIndex) =>
            {
                var url = linkObj as NSUrl;
                if (url != null && !url.IsNullOrEmpty())
                {
                    return false;
                }
                ShowErrorWindow();
                return true;
            };
        }

        //Define ReactiveUI style events to listen to unless the closing flag is set (i.e. the app's closing)
        private void RegisterDownloadEvents()
        {
            // ObservableForProperty fires only on later changes and skips the current value, so a
            // model already Running at registration does not trigger the handler. Each state gets
            // its own filtered stream and handler.
            this._mainWindowViewModel
                .MyDownloadViewModel
                .ObservableForProperty(model => model.State)
                .Where(state => !IsClosing)
                .Where(state => state.Value == TransferState.Running)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(DownloadRunningHandler);

            this._mainWindowViewModel
                .MyDownloadViewModel
                .ObservableForProperty(model => model.State)
                .Where(state => !IsClosing)
                .Where(state => state.Value == TransferState.Completed)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(DownloadCompletedHandler);

            this._mainWindowViewModel
                .MyDownloadViewModel
                .ObservableForProperty(model => model.State)
                .Where(state => !IsClosing)
                .Where(state => state.Value == TransferState.Cancelled)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(DownloadCancelledHandler);

            this._mainWindowViewModel
                .MyDownloadViewModel
                .ObservableForProperty(model => model.State)
                .Where(state => !IsClosing)
                .Where(state => state.Value == TransferState.Errored)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(DownloadErroredHandler);

            // Any state change at all redraws the dotted box border through MyDottedBox, so
            // MyDottedBox has to be set by then.
            this._mainWindowViewModel
                .MyDownloadViewModel
                .ObservableForProperty(model => model.State)
                .Where(state => !IsClosing)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe((_) =>
            {
                MyDottedBox.updateBorderColor();
            });

            // WhenAnyValue emits the current percentage at once, then every change.
            this._mainWindowViewModel
                .MyDownloadViewModel
                .WhenAnyValue(model => model.ProgressPercentage)
                .Where(d => !IsClosing)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(DownloadProgressPercentageChangedHandler);

            //Using Sample to synchronize transfer speed
            this._mainWindowViewModel
                .MyDownloadViewModel
                .WhenAnyValue(model => model.FileTotal, model => model.CurrentTransferringFileNumber, model => model.DisplayProgressBytes, model => model.AccountUsageBytes, model => model.CurrentTransferringItemPath)
                .Where(m => !IsClosing)
                .Where(m => IsCurrentlyDownloading)
                .Sample(this._transferStatsUpdateRate)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe((value) => DownloadViewModelStatChangedHandler());

            // The button title carries the formatted account usage. FixUpperButtonStyles runs
            // again because the new title drops the colour attributes.
            this._mainWindowViewModel
                .MyDownloadViewModel
                .WhenAnyValue(x => x.AccountUsageBytes)
                .Where(x => !IsClosing)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(usageBytes =>
                {
                    this.DownloadEntireCloudDriveButton.Title = string.Format(I18N.Localized("DownloadCloudDriveMW", "Download your Cloud Drive ..."), FileSize.ToString(usageBytes));
                    FixUpperButtonStyles();
                });
        }

        /// <summary>
        /// Updates the current download status UI when a download is running
        /// </summary>
        /// <param name="transferState">TransferState value</param>
        private void DownloadRunningHandler(IObservedChange<DownloadViewModel, TransferState> transferState)
        {
            // Runs on each change into Running. It disables both buttons and the drag target for
            // the whole download.
            BusinessMetrics.Fire(BusinessMetricEventName.DownloadInitiated, string.Empty);
            this.DisableUploadDownloadButtons();
            // Downloads offer no pause, so the button is hidden here; UploadRunningHandler shows
            // it again.
            this.PauseResumeButton.Hidden = true;

            this.UploadDownloadProgressIndicator.SetFrameSize(new SizeF(Constants.DownloadProgressIndicatorWidth, Constants.UploadDownloadProgressIndicatorHeight));
            this.UploadDownloadProgressIndicator.MinValue = Constants.ProgressMinPercentage;
            this.UploadDownloadProgressIndicator.MaxValue = Constants.ProgressMaxPercentage;
            this.UploadDownloadCurentText.StringValue = string.Empty;
            // The bar starts at the larger of the minimum and the start percentage, so it is not
            // empty when the box appears.
            this.UploadDownloadProgressIndicator.DoubleValue = Math.Max(Constants.ProgressMinPercentage, Constants.ProgressStartPercentage);
            this.UploadDownloadProgressText.TextStorage.SetString(new NSAttributedString(string.Empty));
            this.UploadDownloadResultBox.Hidden = true;
            this.UploadDownloadBox.Hidden = false;
            this.ErrorCountBox.Hidden = true;

            var progressText = new NSMutableAttributedString(I18N.Localized("DownloadingMW", "Downloading  ..."));
            this.UploadDownloadProgressText.TextStorage.SetString(progressText);

            //Show progress bar instead of default progress indicator
            DefaultProgressIndicator.Hidden = true;
            UploadDownloadProgressIndicator.Hidden = false;
        }

        /// <summary>
        /// Updates the completed download status UI
        /// </summary>
        /// <param name="transferState">TransferState value</param>
        private void DownloadCompletedHandler(IObservedChange<DownloadViewModel, TransferState> transferState)
        {
            var downloadViewModel = this._mainWindowViewModel.MyDownloadViewModel;
            // The metric carries ErrorCount. The result message then swaps the progress box for
            // the result box and re-enables the buttons.
            BusinessMetrics.Fire(BusinessMetricEventName.DownloadCompleted, string.Empty, downloadViewModel.ErrorCount);
            this.ShowDownloadCompleteResultMessage();
            this.UploadDownloadCurentText.StringValue = string.Empty;
        }

        /// <summary>
        /// Updates the cancelled download status UI
        /// </summary>
        /// <param name="transferState">TransferState value</param>
        private void DownloadCancelledHandler(IObservedChange<DownloadViewModel, TransferState> transferState)
        {
            var downloadViewModel = this._mainWindowViewModel.MyDownloadViewModel;
            // Everything not transferred or skipped counts as an error for the metric: 10 files
            // with 7 done or skipped report 3. The difference is cast to int for the metric call.
            var errorCount = downloadViewModel.FileTotal - downloadViewModel.SuccessfulTransfersAndSkippedTransfers;
            BusinessMetrics.Fire(BusinessMetricEventName.DownloadCancelled, string.Empty, (int)errorCount);
            this.ShowDownloadCancelledResultMessage();
        }

        /// <summary>
        /// Updates the Error download status UI. This is not displayed to the user currently, but is reserved for future use
        /// </summary>
        /// <param name="transferState">TransferState value</param>
        private void DownloadErroredHandler(IObservedChange<DownloadViewModel, TransferState> transferState)
        {
        }

        /// <summary>
        /// Matches the LinkClicked callback shape, ignores its arguments and returns true so the
        /// click counts as handled.
        /// </summary>
        private bool ShowDownloadErrorModal(NSTextView textView, NSUrl link, uint charIndex)
        {
            this.ShowErrorWindow(_mainWindowViewModel.MyDownloadViewModel);
            return true;
        }

        /// <summary>
        /// Callback for when the download progress bar changes, which updates the UI
        /// </summary>
        /// <param name="progressPercentage">New progress percentage for the progress bar</param>
        private void DownloadProgressPercentageChangedHandler(int progressPercentage)
        {
            // The bar never shows less than the start percentage. If ProgressStartPercentage were
            // 5, a reported 0 would display as 5 and a reported 40 as 40.
            this.UploadDownloadProgressIndicator.DoubleValue = Math.Max(progressPercentage, Constants.ProgressStartPercentage);
        }

        /// <summary>
        /// Callback for when the properties determining the UI state for an download state. Updates the UI according to these properties.
        /// </summary>
        private void DownloadViewModelStatChangedHandler()
        {
            // Sample can deliver a value that passed the filter while the download was running but
            // arrives after it ended. This guard keeps such a value from overwriting the result
            // view.
            if (!IsCurrentlyDownloading)
            {
                return;
            }

            var downloadViewModel = this._mainWindowViewModel.MyDownloadViewModel;
            var downloadingText = new NSMutableAttributedString(I18N.Localized("DownloadingMW", "Downloading  ..."));
            // The four arguments are the current file number, the file total, the bytes shown so
            // far and the account usage, each size formatted by FileSize.ToString.
            var progressInfo = new NSMutableAttributedString(String.Format(I18N.Localized("DownloadingProgressMW", "{0} of {1} ({2} of {3}) ..."), downloadViewModel.CurrentTransferringFileNumber, downloadViewModel.FileTotal, FileSize.ToString(downloadViewModel.DisplayProgressBytes), FileSize.ToString(downloadViewModel.AccountUsageBytes)));
            downloadingText.Append(progressInfo);
            this.UploadDownloadProgressText.TextStorage.SetString(downloadingText);
            // Only the last path segment is shown: /docs/report.pdf displays as report.pdf, and a
            // null path shows empty text.
            this.UploadDownloadCurentText.StringValue = downloadViewModel.CurrentTransferringItemPath == null ? string.Empty : Path.GetFileName(downloadViewModel.CurrentTransferringItemPath);
            UpdateErrorCountDisplay(downloadViewModel);
        }

        //Define ReactiveUI style events to listen to
        private void RegisterUploadEvents()
        {
            // The error count is refreshed on every network change, then the box is updated by
            // transfer kind. ObservableForProperty skips the current value, so only real
            // connectivity changes get here.
            this._mainWindowViewModel
                .MyUploadViewModel
                .ObservableForProperty(currentVM => currentVM.IsNetworkAvailable)
                    .Where(d => !IsClosing)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(networkAvailabilityChange =>
            {
                var networkAvailable = networkAvailabilityChange.Value;

                UpdateErrorCountDisplay(_mainWindowViewModel.MyUploadViewModel);

                // During a download the box is unhidden. The upload refresh called here returns at
                // once unless an upload is also current.
                if (IsCurrentlyDownloading)
                {
                    this.UploadDownloadBox.Hidden = false;
                    UploadViewModelStateChangedHandler();
                }
                else if (IsCurrentlyUploading)
                {
                    // A lost connection pauses the upload but changes neither the user flag nor
                    // the button title. PauseResumeButtonAction uses the unchanged title to tell
                    // this pause apart from a user pause.
                    if (!networkAvailable)
                    {
                        _mainWindowViewModel.MyUploadViewModel.PauseUpload();
                        this.ToggleProgressBarOnPauseResume(true);
                        this.ShowProgressPausedUI();
                    }
                    else if (!IsUploadPausedByUser)
                    {
                        // Reached on reconnect only when the user did not pause, so a user pause
                        // survives the reconnect.
                        this.IsProgressBarUploadPaused = false;
                        this.ToggleProgressBarOnPauseResume(false);
                        _mainWindowViewModel.MyUploadViewModel.ResumeUpload();
                        this.UploadDownloadBox.Hidden = false;
                        UploadViewModelStateChangedHandler();
                    }
                }
            });

            // Each DropPathsCommand execution shows the calculating text, whatever the command
            // returns.
            this._mainWindowViewModel
                .MyUploadViewModel
                .DropPathsCommand
                .Subscribe(UploadDroppedHandler);

            // WhenAnyValue also emits the current enumerating value at registration, so the
            // handler runs once immediately.
            this._mainWindowViewModel
                .MyUploadViewModel
                .WhenAnyValue(x => x.Enumerating)
                    .Where(d => !IsClosing)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(changed =>
            {
                UploadEnumeratingHandler(changed);
            });

            // Same one-stream-per-state pattern as the download side; Paused has its own handler
            // here because uploads can pause.
            this._mainWindowViewModel
                .MyUploadViewModel
                .ObservableForProperty(model => model.State)
                .Where(d => !IsClosing)
                .Where(state => state.Value == TransferState.Running)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(UploadRunningHandler);

            this._mainWindowViewModel
                .MyUploadViewModel
                .ObservableForProperty(model => model.State)
                .Where(d => !IsClosing)
                .Where(state => state.Value == TransferState.Paused)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(UploadPausedHandler);

            this._mainWindowViewModel
                .MyUploadViewModel
                .ObservableForProperty(model => model.State)
                .Where(d => !IsClosing)
                .Where(state => state.Value == TransferState.Completed)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(UploadCompletedHandler);

            this._mainWindowViewModel
                .MyUploadViewModel
                .ObservableForProperty(model => model.State)
                .Where(d => !IsClosing)
                .Where(state => state.Value == TransferState.Cancelled)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(UploadCancelledHandler);

            this._mainWindowViewModel
                .MyUploadViewModel
                .ObservableForProperty(model => model.State)
                .Where(d => !IsClosing)
                .Where(state => state.Value == TransferState.Errored)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(UploadErroredHandler);

            // Progress percentages drive the bar through UploadProgressPercentageChangedHandler,
            // which also ends the indeterminate mode.
            this._mainWindowViewModel
                .MyUploadViewModel
                .WhenAnyValue(model => model.ProgressPercentage)
                    .Where(d => !IsClosing)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(UploadProgressPercentageChangedHandler);

            // Frozen progress shows or hides the spinner next to the current file name.
            this._mainWindowViewModel
                .MyUploadViewModel
                .WhenAnyValue(model => model.IsProgressFrozen)
                    .Where(d => !IsClosing)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(UploadFileFrozenHandler);

            // Only true values pass, so clearing the flag later neither opens nor closes the
            // dialog. The same pattern serves the over-quota and skipped-library streams below.
            this._mainWindowViewModel
                .MyUploadViewModel
                .WhenAnyValue(model => model.IsRootDirectoryUploaded)
                .Where(d => !IsClosing)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(b => b == true)
                .Subscribe(_ =>
                    {
                        ShowRootDirectoryUploadAlert();
                    });

            this._mainWindowViewModel
                .MyUploadViewModel
                .WhenAnyValue(model => model.IsUploadOnOverQuotaErrorOccurred)
                .Where(d => !IsClosing)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(b => b == true)
                .Subscribe(_ => ShowOverQuotaAlert());

            // Unlike the download side, the byte total shown is TransferBytes instead of account
            // usage. The stream is sampled at the same rate.
            this._mainWindowViewModel
                .MyUploadViewModel
                .WhenAnyValue(model => model.FileTotal, model => model.CurrentTransferringFileNumber, model => model.DisplayProgressBytes, model => model.TransferBytes, model => model.CurrentTransferringItemPath)
                    .Where(m => !IsClosing)
                    .Where(m => IsCurrentlyUploading)
                    .Sample(this._transferStatsUpdateRate)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(value => UploadViewModelStateChangedHandler());

            this._mainWindowViewModel
                .MyUploadViewModel
                .WhenAnyValue(model => model.IsSkippingiPhotoErrorOccurred)
                .Where(d => !IsClosing)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(b => b == true)
                .Subscribe(_ => ShowSkippingiPhotoAlert());

            // WhenAnyValue follows the whole UploadQueue path, so replacing the queue also
            // re-evaluates the flag. A true value asks the banner model to show its photo-library
            // banner, which needs an account to have been set.
            this._mainWindowViewModel
                .MyUploadViewModel
                .WhenAnyValue(model => model.UploadQueue.IsUploadingFromiPhoto)
                .Where(d => !IsClosing)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(isUploadingFromiPhoto => isUploadingFromiPhoto)
                .Subscribe(_ => _bannerViewModel.ShowiPhotoBanner());

            // While paused, changes to the totals keep the paused count text current, throttled by
            // the same Sample window.
            this._mainWindowViewModel
                .MyUploadViewModel
                .WhenAnyValue(model => model.FileTotal, model => model.SuccessfulTransfersAndSkippedTransfers)
                .Where(d => !IsClosing)
                .Where(m => _mainWindowViewModel.MyUploadViewModel.State == TransferState.Paused)
                .Sample(this._transferStatsUpdateRate)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(value => ShowProgressPausedUI());
        }

        /// <summary>
        /// Shows the calculating text and hides the error count until UpdateErrorCountDisplay
        /// brings it back. The empty attribute set leaves the text unstyled.
        /// </summary>
        private void UploadDroppedHandler(object args)
        {
            var progressText = new NSMutableAttributedString(I18N.Localized("CalculatingAccountUsageMW", "CalculatingAccountUsage  ..."));
            progressText.AddAttributes(new NSStringAttributes());
            this.ErrorCountBox.Hidden = true;
            this.UploadDownloadProgressText.TextStorage.SetString(progressText);
        }

        /// <summary>
        /// Implement the handler for the EnumerationChanged event.  Refresh the message
        /// indicating how many items we've found.
        /// </summary>
        private void UploadEnumeratingHandler(bool changed)
        {
            // True switches the bar to indeterminate and shows the calculating text. False
            // switches it back only while the upload is neither Completed nor Cancelled, and
            // otherwise leaves the indicator untouched.
            if (changed)
            {
                var progressText = new NSMutableAttributedString(I18N.Localized("CalculatingUploadMW", "CalculatingUploadMW  ..."));
                progressText.AddAttributes(new NSStringAttributes());
                this.ErrorCountBox.Hidden = true;
                this.UploadDownloadProgressIndicator.Indeterminate = true;
                this.UploadDownloadProgressText.TextStorage.SetString(progressText);
            }
            else if (_mainWindowViewModel.MyUploadViewModel.State != TransferState.Completed
                && _mainWindowViewModel.MyUploadViewModel.State != TransferState.Cancelled)
            {
                this.UploadDownloadProgressIndicator.Indeterminate = false;
            }
        }

        /// <summary>
        /// Updates the current upload status UI when an upload is running
        /// </summary>
        /// <param name="transferState">TransferState value</param>
        private void UploadRunningHandler(IObservedChange<UploadViewModel, TransferState> transferState)
        {
            // Uploads use their own indicator width constant, different from the download one,
            // since the pause button shares the row.
            this.UploadDownloadProgressIndicator.SetFrameSize(new SizeF(Constants.UploadProgressIndicatorWidth, Constants.UploadDownloadProgressIndicatorHeight));
            this.UploadDownloadProgressIndicator.MinValue = Constants.ProgressMinPercentage;
            this.UploadDownloadProgressIndicator.MaxValue = Constants.ProgressMaxPercentage;
            this.UploadDownloadCurentText.StringValue = string.Empty;

            // The value is reset only when the bar is at 0. Resuming a paused upload enters
            // Running again and keeps the progress already shown.
            if (UploadDownloadProgressIndicator.DoubleValue == 0)
            {
                this.UploadDownloadProgressIndicator.DoubleValue = Math.Max(Constants.ProgressMinPercentage, Constants.ProgressStartPercentage);
            }
            this.UploadDownloadProgressText.TextStorage.SetString(new NSAttributedString(string.Empty));
            var progressText = new NSMutableAttributedString(I18N.Localized("UploadingMW", "Uploading  ..."));
            this.UploadDownloadProgressText.TextStorage.SetString(progressText);
            this.UploadDownloadResultBox.Hidden = true;
            this.UploadDownloadBox.Hidden = false;
            // Pause is offered for uploads. The title returns to Pause on every entry into
            // Running, including after a resume.
            this.PauseResumeButton.Hidden = false;
            this.PauseResumeButton.Title = I18N.Localized("PauseMW", "Pause ...");

            //Show progress bar instead of default progress indicator
            DefaultProgressIndicator.Hidden = true;
            UploadDownloadProgressIndicator.Hidden = false;
        }

        private bool IsProgressBarUploadPaused
        {
            get
            {
                return this._isProgressBarUploadPaused;
            }
            set
            {
                this._isProgressBarUploadPaused = value;
            }
        }

        /// <summary>
        /// Handles the change into Paused for both kinds of pause. The network subscription and the
        /// sampled paused stream also call ShowProgressPausedUI directly.
        /// </summary>
        private void UploadPausedHandler(IObservedChange<UploadViewModel, TransferState> transferState)
        {
            this.ShowProgressPausedUI();
        }

        /// <summary>
        /// Marks the progress bar as paused and stops the frozen spinner. The counts shown are
        /// successful plus skipped against the total, for example {0} = 4 and {1} = 9.
        /// </summary>
        private void ShowProgressPausedUI()
        {
            UploadDownloadCurentText.StringValue = String.Empty;
            UploadDownloadProgressText.TextStorage.SetString(new NSAttributedString(string.Empty));
            this.IsProgressBarUploadPaused = true;
            this.FrozenSpinner.StopAnimation(this);
            this.FrozenSpinner.Hidden = true;
            this.UploadDownloadResultBox.Hidden = true;
            this.UploadDownloadBox.Hidden = false;
            this.PauseResumeButton.Hidden = false;
            var pausedText = new NSMutableAttributedString(I18N.Localized("UploadingPausedMW", "Uploading Paused  ..."));
            var paused = new NSMutableAttributedString(String.Format(I18N.Localized("UploadingPausedProgressMW", "{0} of {1} ..."), this._mainWindowViewModel.MyUploadViewModel.SuccessfulTransfersAndSkippedTransfers, this._mainWindowViewModel.MyUploadViewModel.FileTotal));
            paused.AddAttributes(new NSStringAttributes().ForegroundColor(Constants.LightGrayFontColor));
            pausedText.Append(paused);
            this.UploadDownloadProgressText.TextStorage.SetString(pausedText);
        }

        /// <summary>
        /// True shows the default indicator in place of the progress bar. The bar keeps its value,
        /// so resuming shows the same percentage.
        /// </summary>
        public void ToggleProgressBarOnPauseResume(bool isPaused)
        {
            if (isPaused)
            {
                UploadDownloadProgressIndicator.Hidden = true;
                DefaultProgressIndicator.Hidden = false;
            }
            else
            {
                UploadDownloadProgressIndicator.Hidden = false;
                DefaultProgressIndicator.Hidden = true;
            }
        }

        /// <summary>
        /// Implement the handler for the UploadCompleted event.
        /// </summary>
        private void UploadCompletedHandler(IObservedChange<UploadViewModel, TransferState> transferState)
        {
            // The metric carries ErrorCount; the result message then replaces the progress box and
            // re-enables the buttons.
            var uploadViewModel = this._mainWindowViewModel.MyUploadViewModel;
            BusinessMetrics.Fire(BusinessMetricEventName.UploadCompleted, string.Empty, uploadViewModel.ErrorCount);
            this.ShowUploadCompleteResultMessage();
            this.UploadDownloadCurentText.StringValue = string.Empty;
        }

        /// <summary>
        /// Implement the handler for the UploadCancelled event.
        /// </summary>
        private void UploadCancelledHandler(IObservedChange<UploadViewModel, TransferState> transferState)
        {
            var uploadViewModel = this._mainWindowViewModel.MyUploadViewModel;
            // Both pause flags are reset, so the next upload starts unpaused and a reconnect can
            // resume it.
            IsProgressBarUploadPaused = IsUploadPausedByUser = false;
            // Same error metric as downloads: total minus successful or skipped, cast to int.
            var errorCount = uploadViewModel.FileTotal - uploadViewModel.SuccessfulTransfersAndSkippedTransfers;
            BusinessMetrics.Fire(BusinessMetricEventName.UploadCancelled, string.Empty, (int)errorCount);
            ShowUploadCancelledResultMessage();
        }

        /// <summary>
        /// Implement the handler for the UploadError event.
        /// </summary>
        private void UploadErroredHandler(IObservedChange<UploadViewModel, TransferState> transferState)
        {
        }

        /// <summary>
        /// Upload twin of ShowDownloadErrorModal; opens the error list for the upload model and
        /// reports the click as handled.
        /// </summary>
        private bool ShowUploadErrorModal(NSTextView textView, NSUrl link, uint charIndex)
        {
            this.ShowErrorWindow(_mainWindowViewModel.MyUploadViewModel);
            return true;
        }

        private void UploadProgressPercentageChangedHandler(int progressPercentage)
        {
            // Percentages that arrive while enumeration is still running switch the bar to
            // determinate, so the value becomes visible.
            if (_mainWindowViewModel.MyUploadViewModel.Enumerating)
            {
                UploadDownloadProgressIndicator.Indeterminate = false;
            }
            this.UploadDownloadProgressIndicator.DoubleValue = Math.Max(progressPercentage, Constants.ProgressStartPercentage);
        }

        private void UploadViewModelStateChangedHandler()
        {
            // The sampled stream can arrive after the upload ends; returning here keeps the result
            // view intact.
            if (!IsCurrentlyUploading)
            {
                return;
            }

            // While paused by the user or offline, the paused text stays in place and the sampled
            // statistics do not overwrite it.
            if (IsUploadPausedByUser || !_mainWindowViewModel.MyUploadViewModel.IsNetworkAvailable)
            {
                return;
            }

            UpdateProgressBoxUI();
        }

        /// <summary>
        /// Writes the running upload text, the current file name and the error count. Only
        /// UploadViewModelStateChangedHandler calls it here, after its pause and network checks.
        /// </summary>
        private void UpdateProgressBoxUI()
        {
            var uploadViewModel = this._mainWindowViewModel.MyUploadViewModel;
            if (uploadViewModel.Enumerating)
            {
                UploadDownloadProgressIndicator.Indeterminate = false;
            }
            var uploadingText = new NSMutableAttributedString(I18N.Localized("UploadingMW", "Uploading  ..."));
            // Arguments are the current file number, the file total, the bytes shown so far and
            // TransferBytes, each size formatted by FileSize.ToString.
            var progressInfo = new NSMutableAttributedString(String.Format(I18N.Localized("UploadingProgressMW", "{0} of {1} ({2} of {3}) ..."), uploadViewModel.CurrentTransferringFileNumber, uploadViewModel.FileTotal, FileSize.ToString(uploadViewModel.DisplayProgressBytes), FileSize.ToString(uploadViewModel.TransferBytes)));
            uploadingText.Append(progressInfo);
            this.UploadDownloadProgressText.TextStorage.SetString(uploadingText);
            this.UploadDownloadCurentText.StringValue = uploadViewModel.CurrentTransferringItemPath == null ? string.Empty : Path.GetFileName(uploadViewModel.CurrentTransferringItemPath);
            UpdateErrorCountDisplay(uploadViewModel);
        }

        /// <summary>
        /// The spinner appears only when progress is frozen, the network is up and the paused UI is
        /// not shown; every other combination stops and hides it.
        /// </summary>
        private void UploadFileFrozenHandler(bool isFileFrozen)
        {
            if (isFileFrozen && _mainWindowViewModel.MyUploadViewModel.IsNetworkAvailable && !this.IsProgressBarUploadPaused)
            {
                // After the text is sized to its content, its right edge becomes the spinner's
                // left: a text frame ending at X 320 puts the spinner at 320.
                this.UploadDownloadCurentText.SizeToWidthLeft();
                var x = this.UploadDownloadCurentText.Frame.Right;
                this.FrozenSpinner.Frame = this.FrozenSpinner.Frame.SetLeft(x);
                this.FrozenSpinner.Hidden = false;
                this.FrozenSpinner.StartAnimation(this);
            }
            else
            {
                this.FrozenSpinner.StopAnimation(this);
                this.FrozenSpinner.Hidden = true;
            }
        }

        #region SHOW/HIDE ELIGIBILITY ISSUES WINDOW

        private void InitErrorListView()
        {
            // Creates the controller only once; later calls keep the existing instance.
            this.ErrorListViewController = this.ErrorListViewController ?? new ErrorListViewController();
        }

        private void ShowErrorWindow()
        {
            // Uses CurrentTransferViewModel, which is null when no transfer is current, and passes
            // that value on as it is.
            this.ShowErrorWindow(this.CurrentTransferViewModel);
        }

        private void ShowErrorWindow(TransferViewModel transferViewModel)
        {
            this.InitErrorListView();
            this.ErrorListViewController.Open(transferViewModel);
        }

        /// <summary>
        /// Does nothing when no error list controller exists.
        /// </summary>
        private void CloseErrorWindow()
        {
            if (this.ErrorListViewController == null)
            {
                return;
            }
            this.ErrorListViewController.Close();
        }
        #endregion

        #region PROGRESS METHODS

        private void UpdateErrorCountDisplay(TransferViewModel viewModel)
        {
            // A count of zero or below hides the whole error box.
            if (viewModel.ErrorCount <= 0)
            {
                this.ErrorCountBox.Hidden = true;
                return;
            }

            if (viewModel.ErrorCount > 0)
            {
                this.ErrorCountBox.Hidden = false;
                this.ErrorCountLink.Hidden = false;
                this.ErrorCountMessage.Hidden = false;
                // A count of 1 picks the singular text and any other count the plural. The chosen
                // format gets the count as {0}.
                var countStr = viewModel.ErrorCount == 1 ? I18N.Localized("ErrorsOccurredSingularMessageMW", "1 error occurred ...") : I18N.Localized("ErrorsOccurredPluralMessageMW", "X errors occurred ...");
                var messageAttributedStr = new NSMutableAttributedString(string.Format(countStr, viewModel.ErrorCount)).AddAttributes(new NSStringAttributes().ForegroundColor(Constants.ValidationErrorRed).Font(NSFont.BoldSystemFontOfSize(Constants.StandardTxtSizeMainWindow)));
                this.ErrorCountMessage.AttributedStringValue = messageAttributedStr;
                this.ErrorCountMessage.SizeToWidthLeft();
                var center = this.ErrorCountLink.Superview.Superview;
                // The link starts ErrorCountLinkMargin before the message's right edge. A
                // difference of one point or less leaves the frame unchanged.
                var x = this.ErrorCountMessage.Frame.Right - Constants.ErrorCountLinkMargin;
                if (Math.Abs(this.ErrorCountLink.Frame.X - x) > 1)
                {
                    this.ErrorCountLink.Frame = this.ErrorCountLink.Frame.SetLeft(x);
                }
            }
        }

        /// <summary>
        /// Closes the error list window before the main window closes.
        /// </summary>
        public override void Close()
        {
            if (this.ErrorListViewController != null)
            {
                this.ErrorListViewController.Close();
            }
            base.Close();
        }

        /// <summary>
        /// Disposes the error list controller whether disposing is true or false, then lets the
        /// base release the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (this.ErrorListViewController != null)
            {
                this.ErrorListViewController.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region OUTLETS

        /// <summary>
        /// The nib loader fills these outlets when the window loads. Until then they are null, so
        /// code that touches them must run from AwakeFromNib onward.
        /// </summary>
        [Outlet]
        private NSBox AlertBox { get; set; }

        [Outlet]
        private CustomCursorButton AlertBoxClose { get; set; }

        [Outlet]
        private NSImageView AmazonPrimeLogo { get; set; }

        [Outlet]
        private NSProgressIndicator DefaultProgressIndicator { get; set; }

        [Outlet]
        private CustomCursorButton DownloadEntireCloudDriveButton { get; set; }

        [Outlet]
        private NSTextField DragFilesAndFoldersTxt { get; set; }

        [Outlet]
        private NSImageView DragImage { get; set; }

        [Outlet]
        private NSTextField DropFilesAndFoldersTxt { get; set; }

        [Outlet]
        private NSBox DropFilesBox { get; set; }

        [Outlet]
        private NSImageView DropImage { get; set; }

        [Outlet]
        private NSView ErrorCountBox { get; set; }

        [Outlet]
        private NSTextView ErrorCountLink { get; set; }

        [Outlet]
        private NSTextField ErrorCountMessage { get; set; }

        [Outlet]
        private NSProgressIndicator FrozenSpinner { get; set; }

        [Outlet]
        private NSBox HeaderBox { get; set; }

        [Outlet]
        private NSTextView LearnMoreTextView { get; set; }

        /// <summary>
        /// The outlet the banner layout resizes; it is a different member from the public
        /// MyDottedBox property.
        /// </summary>
        [Outlet]
        private DottedOutlineBox MyDottedOutlineBox { get; set; }

        [Outlet]
        private MainView MyMainView { get; set; }

        [Outlet]
        private NSTextField OrTxt { get; set; }

        [Outlet]
        private NSButton PauseResumeButton { get; set; }

        [Outlet]
        private NSTextField PrimeMessagingTxt { get; set; }

        [Outlet]
        private WebView PromotionsView { get; set; }

        [Outlet]
        private NSBox UploadDownloadBox { get; set; }

        [Outlet]
        private NSButton UploadDownloadCancelButton { get; set; }

        [Outlet]
        private NSTextField UploadDownloadCurentText { get; set; }

        [Outlet]
        private NSProgressIndicator UploadDownloadProgressIndicator { get; set; }

        [Outlet]
        private NSTextView UploadDownloadProgressText { get; set; }

        [Outlet]
        private NSBox UploadDownloadResultBox { get; set; }

        [Outlet]
        private CustomCursorButton UploadDownloadResultBoxButton { get; set; }

        [Outlet]
        private NSImageView UploadDownloadResultBoxIcon { get; set; }

        [Outlet]
        private VerticallyCenteredTextView UploadDownloadResultBoxMessage { get; set; }

        [Outlet]
        private SolidButton UploadFilesButton { get; set; }

        [Outlet]
        private CustomCursorButton ViewFilesInCloudDriveButton { get; set; }

        /// <summary>
        /// Disposes each outlet that is set and then nulls it, so a second call finds only nulls
        /// and does nothing.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (AlertBox != null)
            {
                AlertBox.Dispose();
                AlertBox = null;
            }
            if (AlertBoxClose != null)
            {
                AlertBoxClose.Dispose();
                AlertBoxClose = null;
            }
            if (AmazonPrimeLogo != null)
            {
                AmazonPrimeLogo.Dispose();
                AmazonPrimeLogo = null;
            }
            if (DefaultProgressIndicator != null)
            {
                DefaultProgressIndicator.Dispose();
                DefaultProgressIndicator = null;
            }
            if (DownloadEntireCloudDriveButton != null)
            {
                DownloadEntireCloudDriveButton.Dispose();
                DownloadEntireCloudDriveButton = null;
            }
            if (DragFilesAndFoldersTxt != null)
            {
                DragFilesAndFoldersTxt.Dispose();
                DragFilesAndFoldersTxt = null;
            }
            if (DragImage != null)
            {
                DragImage.Dispose();
                DragImage = null;
            }
            if (DropFilesAndFoldersTxt != null)
            {
                DropFilesAndFoldersTxt.Dispose();
                DropFilesAndFoldersTxt = null;
            }
            if (DropFilesBox != null)
            {
                DropFilesBox.Dispose();
                DropFilesBox = null;
            }
            if (DropImage != null)
            {
                DropImage.Dispose();
                DropImage = null;
            }
            if (ErrorCountBox != null)
            {
                ErrorCountBox.Dispose();
                ErrorCountBox = null;
            }
            if (ErrorCountLink != null)
            {
                ErrorCountLink.Dispose();
                ErrorCountLink = null;
            }
            if (ErrorCountMessage != null)
            {
                ErrorCountMessage.Dispose();
                ErrorCountMessage = null;
            }
            if (FrozenSpinner != null)
            {
                FrozenSpinner.Dispose();
                FrozenSpinner = null;
            }
            if (HeaderBox != null)
            {
                HeaderBox.Dispose();
                HeaderBox = null;
            }
            if (LearnMoreTextView != null)
            {
                LearnMoreTextView.Dispose();
                LearnMoreTextView = null;
            }
            if (MyDottedOutlineBox != null)
            {
                MyDottedOutlineBox.Dispose();
                MyDottedOutlineBox = null;
            }
            if (MyMainView != null)
            {
                MyMainView.Dispose();
                MyMainView = null;
            }
            if (OrTxt != null)
            {
                OrTxt.Dispose();
                OrTxt = null;
            }
            if (PauseResumeButton != null)
            {
                PauseResumeButton.Dispose();
                PauseResumeButton = null;
            }
            if (PrimeMessagingTxt != null)
            {
                PrimeMessagingTxt.Dispose();
                PrimeMessagingTxt = null;
            }
            if (PromotionsView != null)
            {
                PromotionsView.Dispose();
                PromotionsView = null;
            }
            if (UploadDownloadBox != null)
            {
                UploadDownloadBox.Dispose();
                UploadDownloadBox = null;
            }
            if (UploadDownloadCancelButton != null)
            {
                UploadDownloadCancelButton.Dispose();
                UploadDownloadCancelButton = null;
            }
            if (UploadDownloadCurentText != null)
            {
                UploadDownloadCurentText.Dispose();
                UploadDownloadCurentText = null;
            }
            if (UploadDownloadProgressIndicator != null)
            {
                UploadDownloadProgressIndicator.Dispose();
                UploadDownloadProgressIndicator = null;
            }
            if (UploadDownloadProgressText != null)
            {
                UploadDownloadProgressText.Dispose();
                UploadDownloadProgressText = null;
            }
            if (UploadDownloadResultBox != null)
            {
                UploadDownloadResultBox.Dispose();
                UploadDownloadResultBox = null;
            }
            if (UploadDownloadResultBoxButton != null)
            {
                UploadDownloadResultBoxButton.Dispose();
                UploadDownloadResultBoxButton = null;
            }
            if (UploadDownloadResultBoxIcon != null)
            {
                UploadDownloadResultBoxIcon.Dispose();
                UploadDownloadResultBoxIcon = null;
            }
            if (UploadDownloadResultBoxMessage != null)
            {
                UploadDownloadResultBoxMessage.Dispose();
                UploadDownloadResultBoxMessage = null;
            }
            if (UploadFilesButton != null)
            {
                UploadFilesButton.Dispose();
                UploadFilesButton = null;
            }
            if (ViewFilesInCloudDriveButton != null)
            {
                ViewFilesInCloudDriveButton.Dispose();
                ViewFilesInCloudDriveButton = null;
            }
        }
        #endregion
    }
}
