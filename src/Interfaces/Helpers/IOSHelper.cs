/*
 * Abstracts the check whether the process runs on a given OS platform.
 */
using System.Runtime.InteropServices;

namespace Box.Applications.Synk.Interfaces.Helpers;

public interface IOSHelper
{
    bool IsOSPlatform(OSPlatform platform);
}
