// Stand-in for the sign-in library's NSUrl.GetParameterValue extension (Amazon.Auth.Map.Mac).
using System;
using MonoMac.Foundation;

namespace Amazon.Auth.Map.Mac
{
    public static class NSUrlExtensions
    {
        /// <summary>
        /// The decoded value of the first query parameter called name, or null when the URL has none.
        /// </summary>
        public static string GetParameterValue(this NSUrl url, string name)
        {
            var text = url.AbsoluteString.Split('#')[0];
            var start = text.IndexOf('?');
            if (start < 0)
            {
                return null;
            }
            foreach (var pair in text.Substring(start + 1).Split('&'))
            {
                var parts = pair.Split('=', 2);
                if (Uri.UnescapeDataString(parts[0].Replace('+', ' ')) == name)
                {
                    return parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : string.Empty;
                }
            }
            return null;
        }
    }
}
