using System.Collections.Generic;
using System.ServiceProcess;
using Microsoft.Win32;

namespace RemoteClient.Service
{
    /// <summary>
    /// Result of a single service action.
    /// </summary>
    /// <param name="NotCopied">
    /// <see cref="IReadOnlyList{T}"/> of the certificates that were not copied, each named by its group or else its file name.
    /// </param>
    internal sealed record ServiceActionResult(
        bool Success,
        string Message,
        IReadOnlyList<string>? NotCopied = null);
}
