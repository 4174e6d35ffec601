using System;
using SolraBex.ViewModels.Transfer;

namespace SolraBex
{
	/// <summary>
	/// Texts made from a transfer's counts for the result box.
	/// </summary>
	public static class DisplayTextConverter
	{
		/// <summary>
		/// For example "7 of 10 items were uploaded.": the items done or skipped out of all.
		/// </summary>
		public static string UploadIncompleteXofY (UploadViewModel uploadViewModel)
		{
			return string.Format (I18N.Localized ("UploadIncompleteXofYMW", "{0} of {1} items were uploaded. ..."),
				uploadViewModel.SuccessfulTransfersAndSkippedTransfers, uploadViewModel.FileTotal);
		}
	}
}
