using System.Runtime.CompilerServices;

namespace Platform.Diagnostics
{
    public static class RuntimeUtility
    {
        /// <summary>
        /// The name of the calling method, for log events; a name passed in is returned as given.
        /// </summary>
        public static string MethodName([CallerMemberName] string methodName = null)
        {
            return methodName;
        }
    }
}
