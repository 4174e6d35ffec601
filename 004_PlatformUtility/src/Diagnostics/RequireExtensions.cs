using System;

namespace Platform.Diagnostics
{
    public static class RequireExtensions
    {
        /// <summary>
        /// The extension form of Require.IsNotNull, e.g. _store = store.IsNotNull("store").
        /// </summary>
        public static T IsNotNull<T>(this T value, string name)
        {
            return Require.IsNotNull(value, name);
        }
    }
}
