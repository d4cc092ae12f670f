// Stands in for the agent's check of Remote Desktop sessions: a remote session here is an SSH login, seen in the
// environment that the process was started with.
namespace Utilities
{
    using System;
    using System.IO;

    public static class RDPHelper
    {
        /// <summary>Tells whether the process runs in a remote session, or null when the process cannot be read.</summary>
        public static bool? IsRemoteSession(int processId)
        {
            try
            {
                return $"\0{File.ReadAllText($"/proc/{processId}/environ")}".Contains("\0SSH_CONNECTION=");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
