// Stand-in for Cocoa's Security framework (authorization): a privileged tool runs as the current user.
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace MonoMac.Security
{
    [Flags]
    public enum AuthorizationFlags { Defaults = 0 }

    public class Authorization : IDisposable
    {
        // errAuthorizationToolExecuteFailure: the tool could not be started.
        const int ToolExecuteFailure = -60031;

        public static Authorization Create(AuthorizationFlags flags) => new Authorization();

        /// <summary>
        /// Runs the tool with the arguments as given and waits for it. Like the host's call, the answer
        /// says whether the tool could be started (0), not how it ended.
        /// </summary>
        public int ExecuteWithPrivileges(string pathToTool, AuthorizationFlags flags, string[] args)
        {
            var start = new ProcessStartInfo(pathToTool) { UseShellExecute = false };
            foreach (var arg in args) start.ArgumentList.Add(arg);
            try
            {
                using (var process = Process.Start(start))
                {
                    process.WaitForExit();
                    return 0;
                }
            }
            catch (Win32Exception)
            {
                return ToolExecuteFailure;
            }
        }

        public void Dispose() { }
    }
}
