namespace Common
{
    /// <summary>
    /// Type identifiers of the photo library bundles, and the Finder file that uploads skip.
    /// </summary>
    public static class MacConstants
    {
        public const string PhotoLibrary_NSUrl_Resource_TypeIdentifierKey = "com.apple.iphoto.library";
        public const string ApertureLibrary_NSUrl_Resource_TypeIdentifierKey = "com.apple.aperture.library";
        public const string MigratediPhotoLibrary_NSUrl_Resource_TypeIdentifierKey = "com.apple.iphoto.library.migrated";
        public const string PhotosAppLibrary_NSUrl_Resource_TypeIdentifierKey = "com.apple.photos.library";

        public const string Hidden_Ignore_File_DS_Store = ".DS_Store";
    }
}
