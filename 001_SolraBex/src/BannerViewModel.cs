/*
 * Shows a single banner chosen from a stack of banner states, driven by the account's quota state,
 * network availability and calls such as ShowiPhotoBanner. Every displayed banner is appended to
 * _bannerHistory, and the bound BannerText, IsBannerVisible and IsCloseButtonVisible properties
 * mirror the newest entry. When a condition clears or the user closes a banner, the matching or
 * newest entry is removed. ShowLastBannerState then redisplays whatever is now on top, or hides
 * the banner when the stack is empty. Quota and network entries are told apart by the flag bits of
 * BannerStates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ReactiveUI;
using ReactiveUI.Legacy;
using CloudDriveCore;
using System.Linq.Expressions;
using System.Windows.Input;
using SolraBex.ViewModels.Transfer;
using Amazon.Auth.Map;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Reactive.Concurrency;
using SolraBex.Utility;
using SolraBex.Diagnostics.Metrics;
using ReactiveCommand = ReactiveUI.Legacy.ReactiveCommand;

namespace SolraBex
{
    public class BannerViewModel : ReactiveObject
    {
        /// <summary>
        /// Immutable record of one banner as pushed onto the history; redisplaying removes and
        /// re-adds the same instance, and List.Remove matches it by reference since no equality is
        /// overridden here.
        /// </summary>
        public class BannerState
        {
            public BannerState( string bannerText, 
                                bool isCloseButtonVisible, 
                                BannerStates state )
            {
                this.BannerText = bannerText;
                this.IsCloseButtonVisible = isCloseButtonVisible;
                this.State = state;
            }

            public string BannerText { get; private set; }
            public bool IsCloseButtonVisible { get; private set; }
            public BannerStates State { get; private set; }
        }

        /// <summary>
        /// Values share bits, so HasFlag(Quota) matches every quota state and HasFlag(Network) the
        /// network state; NetworkDisconnect has its own bit rather than Quota's.
        /// </summary>
        [Flags]
        public enum BannerStates
        {
            None = 0,
            Quota = 1,
            /// <summary>
            /// Value 3; the over-quota alias below has the same value, so near and over entries of
            /// one plan kind cannot be told apart by State.
            /// </summary>
            LimitedNearQuota  = 1 << 1 | Quota,
            LimitedOverQuota = LimitedNearQuota,
            /// <summary>
            /// Value 5, again shared with its over-quota alias.
            /// </summary>
            UnlimitedPhotosNearQuota = 1 << 2 | Quota,
            UnlimitedPhotosOverQuota = UnlimitedPhotosNearQuota,
            /// <summary>
            /// Value 6, sharing bit 2 with LimitedNearQuota and bit 4 with
            /// UnlimitedPhotosNearQuota, but neither quota value holds both bits, so
            /// HasFlag(Network) excludes them.
            /// </summary>
            Network = 1 << 2 | 1 << 1, 
            NetworkDisconnect = Network | 1 << 4,
            /// <summary>
            /// Value 8, matched by neither HasFlag(Quota) nor HasFlag(Network), so an iPhoto entry
            /// only leaves the history when it is closed while on top.
            /// </summary>
            iPhoto = 1 << 3
        }

        private readonly AccountViewModel _account;

        private string _bannerText;
        private readonly List<BannerState> _bannerHistory;
        /// <summary>
        /// Suppresses repeat near-quota banners until an over-quota state clears it.
        /// </summary>
        private bool _hasShownNearQuotaWarning;
        private bool _hasShowniPhotoWarning;
        private bool _isBannerVisible;
        private bool _isCloseButtonVisible;

        /// <summary>
        /// The history list is created before subscribing because WhenAnyValue emits the current
        /// value on subscription, so both handlers run during construction; the quota handler runs
        /// first, so an initial disconnect banner ends up above an initial quota banner.
        /// </summary>
        public BannerViewModel(AccountViewModel accountViewModel, INetworkDetector networkDetector, LinkCommandFactory commandFactory)
        {
            _bannerHistory = new List<BannerState>();
            
            _account = accountViewModel;
            BannerText = string.Empty;

            _account.WhenAnyValue(account => account.QuotaState)
                .Subscribe(UpdateQuotaBanner);

            networkDetector.WhenAnyValue(network => network.IsAvailable)
                .Subscribe(UpdateNetworkBanner);

            CloseBannerCommand = new ReactiveCommand();
            // The close command calls CloseImpl whichever kind of banner is on top.
            CloseBannerCommand.RegisterAsyncAction( ignore => CloseImpl() );

            ManageStorageCommand = commandFactory.GetCommand( UserLink.ManageStorage );
        }

        /// <summary>
        /// Reconnecting removes the first network entry and redisplays the newest remaining one;
        /// disconnecting pushes a banner without a close button.
        /// </summary>
        private void UpdateNetworkBanner( bool isNetworkAvailable )
        {
            if ( isNetworkAvailable == true )
            {
                CleanupBannerHistory( BannerStates.Network );
                ShowLastBannerState();
            }
            else
            {
                UpdateBanner( I18N.Localized( "NetworkDisconnectedMW" ), 
                              BannerStates.NetworkDisconnect, 
                              false );
            }
        }

        /// <summary>
        /// Accounts with unlimited everything get no quota banners and any existing quota entry is
        /// left as it is; a state outside the four listed cases changes nothing.
        /// </summary>
        private void UpdateQuotaBanner( AccountQuotaStates quotaState )
        {
            // no quota information displayed for accounts with both BasicPlan Unlimited Photos and Unlimited Videos
            if ( _account.IsUnlimitedEverything )
                return;

            switch ( quotaState )
            {
                case AccountQuotaStates.Fine:
                case AccountQuotaStates.Unknown:
                    HandleFineQuotaState();
                    break;
                case AccountQuotaStates.Near:
                    ShowNearQuotaBanner();
                    break;
                case AccountQuotaStates.Over:
                    ShowOverQuotaBanner();
                    break;
            }
        }

        /// <summary>
        /// With an empty history there is nothing to clear, so it returns; otherwise the first
        /// quota entry is dropped and the newest remaining entry redisplayed.
        /// </summary>
        private void HandleFineQuotaState()
        {
            if ( _bannerHistory.Any() == false )
                return;

            CleanupBannerHistory(BannerStates.Quota);
            ShowLastBannerState();
        }
        
        private void ShowNearQuotaBanner()
        {
            // once shown, don't show again, user can close and quota state can change due to events like
            // subscription purchase, garbage collection, large cloud uploads. We don't want to spam the user
            if ( _hasShownNearQuotaWarning )
                return;

            // Set before pushing so the banner appears once; only ShowOverQuotaBanner clears the
            // flag, after which a later Near state shows it again.
            _hasShownNearQuotaWarning = true;
            // Together with the same call in ShowOverQuotaBanner this keeps at most one quota
            // entry in the history.
            CleanupBannerHistory(BannerStates.Quota);

            if ( _account.IsUnlimitedPhotos )
            {
                UpdateBanner( I18N.Localized( "NearQuotaUnlimitedPhotosWarningMW" ), 
                              BannerStates.UnlimitedPhotosNearQuota );
            }
            else
            {
                UpdateBanner( I18N.Localized( "NearQuotaNotUnlimitedWarningMW" ), 
                              BannerStates.LimitedNearQuota );
            }

            BusinessMetrics.Fire( BusinessMetricEventName.UserSawNearQuotaBanner, string.Empty );
        }

        private void ShowOverQuotaBanner()
        {
            // Clearing the flag lets a later drop from Over back to Near show the near warning
            // again.
            _hasShownNearQuotaWarning = false;
            CleanupBannerHistory(BannerStates.Quota);

            if ( _account.IsUnlimitedPhotos )
            {
                // The over banner uses the near-quota value, which equals the over-quota alias,
                // and it cannot be closed.
                UpdateBanner( bannerText: I18N.Localized( "OverQuotaUnlimitedPhotosWarningMW" ),
                              state: BannerStates.UnlimitedPhotosNearQuota,
                              isCloseButtonVisible: false );
            }
            else
            {
                UpdateBanner( bannerText: I18N.Localized( "OverQuotaNotUnlimitedWarningMW" ), 
                              state: BannerStates.LimitedNearQuota,
                              isCloseButtonVisible: false );
            }

            BusinessMetrics.Fire( BusinessMetricEventName.UserSawOverQuotaBanner, string.Empty );
        }

        /// <summary>
        /// Shown at most once per view model instance; the banner can be closed.
        /// </summary>
        public void ShowiPhotoBanner()
        {
            // once shown, don't show again.
            if ( _hasShowniPhotoWarning )
                return;

            _hasShowniPhotoWarning = true;

            UpdateBanner( bannerText: I18N.Localized( "iPhotoBannerMW", "Your iPhoto library may contain images  ..." ),
                          state: BannerStates.iPhoto );
        }
        
        /// <summary>
        /// Expects a non-empty history, since Last() throws InvalidOperationException on an empty
        /// list. Removes the newest entry of any kind and shows the one beneath; the near-quota
        /// metric fires on every close.
        /// </summary>
        public void CloseImpl()
        {
            BusinessMetrics.Fire( BusinessMetricEventName.UserClosedNearQuotaBanner, string.Empty );

            _bannerHistory.Remove( _bannerHistory.Last() );
            ShowLastBannerState();
        }

        /// <summary>
        /// Pops the newest entry and pushes it back through UpdateBanner, so the history keeps the
        /// same entries while the bound properties refresh; without the removal the entry would be
        /// duplicated each time. An empty history hides the banner and clears its text.
        /// </summary>
        public void ShowLastBannerState()
        {
            if (_bannerHistory.Any())
            {
                var lastBanner = _bannerHistory.Last();
                _bannerHistory.Remove(lastBanner);

                UpdateBanner(lastBanner);
            }
            else
            {
                BannerText = string.Empty;
                IsBannerVisible = false;
                IsCloseButtonVisible = false;
            }
        }

        /// <summary>
        /// Removes only the first entry whose State contains every bit of bannerState, e.g. Quota
        /// (1) matches LimitedNearQuota (3) but not Network (6).
        /// </summary>
        private void CleanupBannerHistory(BannerStates bannerState)
        {
            // remove any banner state is available
            var state = _bannerHistory.FirstOrDefault(s => s.State.HasFlag(bannerState));
            if (state != null) _bannerHistory.Remove(state);
        }

        private void UpdateBanner(string bannerText, BannerStates state, bool isCloseButtonVisible = true)
        {
            UpdateBanner(new BannerState(bannerText, isCloseButtonVisible, state));
        }

        /// <summary>
        /// Always appends, so callers that redisplay an existing entry must remove it first.
        /// </summary>
        private void UpdateBanner(BannerState bannerState)
        {
            BannerText = bannerState.BannerText;
            IsBannerVisible = true;
            IsCloseButtonVisible = bannerState.IsCloseButtonVisible;
            _bannerHistory.Add(bannerState);
        }

        #region Bindings
        /// <summary>
        /// Returns the live list rather than a copy, so readers see later pushes and pops.
        /// </summary>
        public IEnumerable<BannerState> BannerHistory
        {
            get { return _bannerHistory; }
        }

        public string BannerText
        {
            get { return _bannerText; }
            set { this.RaiseAndSetIfChanged(ref _bannerText, value); }
        }

        public bool IsBannerVisible
        {
            get { return _isBannerVisible; }
            set { this.RaiseAndSetIfChanged(ref _isBannerVisible, value); }
        }

        public bool IsCloseButtonVisible
        {
            get { return _isCloseButtonVisible; }
            set { this.RaiseAndSetIfChanged(ref _isCloseButtonVisible, value); }
        }

        public ReactiveCommand CloseBannerCommand { get; private set; }

        public ICommand ManageStorageCommand { get; private set; }
        #endregion
    }
}
