using System;

namespace Platform.Diagnostics
{
    /// <summary>
    /// Checks of what the code itself guarantees; a failure is a fault in the program, not in its
    /// caller's arguments.
    /// </summary>
    public static class Assume
    {
        public static T IsNotNull<T>(T value, string name)
        {
            if (value == null) throw new InvalidOperationException(name + " is null.");
            return value;
        }
    }
}
