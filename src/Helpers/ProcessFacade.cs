/*
 * Starts an external program through Process.Start, passing an empty argument string when
 * arguments is null.
 */
using System.Diagnostics;
using Box.Applications.Synk.Interfaces.Helpers;

namespace Box.Applications.Synk.Helpers;

public class ProcessFacade : IProcessFacade
{
    public void Start(string fileName, string arguments)
    {
        Process.Start(fileName, arguments ?? "");
    }
}
