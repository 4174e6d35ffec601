/*
 * Named states for a banner, one per quota or photo condition.
 */
using SolraBex.Utility;
namespace SolraBex
{
	public enum BannerStates {
		None,
		LimitedNearQuota,
		LimitedOverQuota,
		UnlimitedPhotosNearQuota,
		UnlimitedPhotosOverQuota,
		iPhoto,
	}
}
