using HeyRed.Mime;

namespace Common
{
    /// <summary>
    /// The media type of a file from its name, "application/octet-stream" when unknown.
    /// </summary>
    public static class MimeTypeChecker
    {
        public static string GetMimeType(string path)
        {
            return MimeTypesMap.GetMimeType(path);
        }
    }
}
