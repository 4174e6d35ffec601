/*
 * Static helpers that build NSAlert dialogs from localized strings and run them modally.
 * GenerateDialogBox is the common builder; the other helpers choose header, message, style and
 * buttons and then interpret the button that was pressed. Confirm and CancelUploadDownloads return
 * the answer directly. The helpers that take a callback queue RunModal with
 * BeginInvokeOnMainThread and report the choice through the supplied Action.
 */
using System;

using MonoMac.AppKit;
using MonoMac.Foundation;
using SolraBex.Services;
using CloudDriveCore;

using SolraBex.ViewModels.Transfer;

namespace SolraBex
{
	public static class MessageBoxHelpers
	{
		public static bool CancelUploadDownloads(TransferState downloadState, TransferState uploadState, CancelUploadDownloadsMsgTypes msgType){
			// With nothing running, the result stays true and no dialog appears. Each running
			// transfer gets its own Yes/No dialog, download first, and each answer replaces
			// shouldCancel, so when both are running the upload answer is what is returned.
			bool shouldCancel = (downloadState != TransferState.Running) && (uploadState != TransferState.Running);

			if (downloadState == TransferState.Running) {
				
				string cancelDownloadMsg;
				// The wording depends on why cancelling is asked: a user cancel, a sign-out, or
				// closing, which is also the fallback for any other value.
				switch(msgType){
				case CancelUploadDownloadsMsgTypes.UserCanceled:
					cancelDownloadMsg = I18N.Localized ("CancelDownloadMsgBoxUserCancelledMW", "Are you sure you ...");
					break;
				case CancelUploadDownloadsMsgTypes.SignOut:
					cancelDownloadMsg = I18N.Localized ("CancelDownloadMsgBoxSignedOutMW", "If you sign out ...");
					break;
				case CancelUploadDownloadsMsgTypes.Closing:
				default:
					cancelDownloadMsg = I18N.Localized("CancelDownloadMsgBoxConfirmCancelMW", "If you close ...");
					break;
				}
				string cancelDownloadMessageHeader = I18N.Localized ("CancelDownloadMsgBoxHeaderMW", "Cancel Download");
				shouldCancel = MessageBoxHelpers.Confirm (cancelDownloadMessageHeader, cancelDownloadMsg);
			}
			if (uploadState == TransferState.Running) {
				string cancelUploadMsg;
				switch (msgType) {
				case CancelUploadDownloadsMsgTypes.UserCanceled:
					cancelUploadMsg = I18N.Localized ("CancelUploadMsgBoxUserCancelledMW", "Are you sure you ...");
					break;
				case CancelUploadDownloadsMsgTypes.SignOut:
					cancelUploadMsg = I18N.Localized ("CancelUploadMsgBoxSignedOutMW", "If you sign out ...");
					break;
				case CancelUploadDownloadsMsgTypes.Closing:
				default:
					cancelUploadMsg = I18N.Localized ("CancelUploadMsgBoxConfirmCancelMW", "If you close ...");
					break;
				}
				string cancelUploadMessageHeader = I18N.Localized("CancelUploadMsgBoxHeaderMW", "Cancel Upload");
				shouldCancel = MessageBoxHelpers.Confirm (cancelUploadMessageHeader, cancelUploadMsg);
			}
			return shouldCancel;
		}

		public static void Error (string header, string message)
		{
			GenerateDialogBox (header, message, NSAlertStyle.Critical, 
				NSImageName.MenuMixedStateTemplate, I18N.Localized ("OKGL", "OK ...")).RunModal ();
		}

		public static void Alert (string header, string message)
		{
			GenerateDialogBox (header, message, NSAlertStyle.Informational, 
				NSImageName.MenuMixedStateTemplate, I18N.Localized ("YESGL", "Yes ...")).RunModal ();
		}

		public static void Alert (string header, string message, string confirmation, NSTextView accessoryView=null)
		{
			var alert = GenerateDialogBox(header, message, NSAlertStyle.Informational, 
				NSImageName.MenuMixedStateTemplate, confirmation);
			alert.AccessoryView = accessoryView;
			alert.RunModal();
		}

		public static void NetworkAlert(Action popUpResponse){
			string header = I18N.Localized("NetworkAlertDialogHeaderMW", "No Internet Connection ...");
			string message = I18N.Localized ("NetworkAlertDialogMessageMW", "You need Internet ...");
			string okStr = I18N.Localized ("OKGL", "OK");
			var alert = GenerateDialogBox(header, message, NSAlertStyle.Informational,
				NSImageName.MenuMixedStateTemplate, okStr);
			// RunModal is queued on the main thread, so the method returns at once; popUpResponse
			// runs later, and only if the single OK button is pressed.
			alert.BeginInvokeOnMainThread (() => { 
				if(alert.RunModal() == (int)NSAlertButtonReturn.First) {
					popUpResponse();
				}
			});
		}

		public static void iPhotoLibraryUploadAlert(string header, string message, string[] buttons, Action popUpResponse){
			var alert = GenerateDialogBox(header, message, NSAlertStyle.Informational,
				NSImageName.MenuMixedStateTemplate, buttons);
			alert.BeginInvokeOnMainThread(() => { 
				// Second is the second entry in buttons. Either choice ends in popUpResponse, but
				// the second also opens the URL that GetHyperlink(0) returns from the linked Learn
				// More string.
				if(alert.RunModal() == (int)NSAlertButtonReturn.Second) {
					var nsLearnMore = new NSMutableAttributedString(I18N.Localized("LearnMoreiPhotoMW", "Learn More  ..."));
					var linkedString = nsLearnMore.ConvertToLinkedString();
					NSWorkspace.SharedWorkspace.OpenUrl(linkedString.GetHyperlink(0));
					popUpResponse();
				}else{
					popUpResponse();
				}
			});
		}

		public static void OverQuotaUploadAlert(string message, string[] buttons, Action<OverQuotaDialogResponse> popUpResponse){
			var header = I18N.Localized("OverQuotaDialogBoxHeaderMW", "Get More Storage ...");
			var alert = GenerateDialogBox(header, message, NSAlertStyle.Informational,
				NSImageName.MenuMixedStateTemplate, buttons);
			OverQuotaDialogResponse response;
			alert.BeginInvokeOnMainThread(() => { 
				// The second button means Manage Storage and opens its link; any other button,
				// including the first, reports Ok.
				if(alert.RunModal() == (int)NSAlertButtonReturn.Second) {
					var nsLearnMore = new NSMutableAttributedString(I18N.Localized("OverQuotaDialogBoxManageStorageHyperLinkMW", "Manage Storage ..."));
					var linkedString = nsLearnMore.ConvertToLinkedString();
					NSWorkspace.SharedWorkspace.OpenUrl(linkedString.GetHyperlink(0));
					response = OverQuotaDialogResponse.ManageStorage;
				}else{
					response = OverQuotaDialogResponse.Ok;
				}
				popUpResponse(response);
			});
		}

		public static void RootDirectoryUploadAlert(string header, string message, string button, Action popUpResponse){
			var alert = GenerateDialogBox(header, message, NSAlertStyle.Informational,
				NSImageName.MenuMixedStateTemplate, button);
			alert.BeginInvokeOnMainThread(() => { 
				if(alert.RunModal() == (int)NSAlertButtonReturn.First) {
					popUpResponse();
				}
			});
		}

		public static bool Confirm (string header, string message)
		{
			var confirm = GenerateDialogBox (header, message, NSAlertStyle.Warning, 
				              NSImageName.MenuMixedStateTemplate, I18N.Localized ("YESGL", "Yes ..."), I18N.Localized ("NOGL", "No ...")); 
			// Yes is added first, so true means Yes and false means No.
			return confirm.RunModal () == (int)NSAlertButtonReturn.First;
		}

		public static NSAlert GenerateDialogBox (string header, string message, NSAlertStyle alertStyle, 
		                                         NSImageName iconName, params string[] buttons)
		{
			var alert = new NSAlert ();
			// NSAlert numbers its buttons in the order they are added, which the First and Second
			// checks in the helpers above rely on.
			foreach (var button in buttons) {
				alert.AddButton (button);
			}
			alert.MessageText = header;
			alert.InformativeText = message;
			alert.Icon = NSImage.ImageNamed (iconName);
			alert.AlertStyle = alertStyle;
			return alert;
		}
	}
}
