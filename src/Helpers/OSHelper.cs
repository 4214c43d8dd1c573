/*
 * Passes platform checks to RuntimeInformation.IsOSPlatform behind the IOSHelper interface.
 */
using System.Runtime.InteropServices;
using Box.Applications.Synk.Interfaces.Helpers;

namespace Box.Applications.Synk.Helpers;
public class OSHelper : IOSHelper
{
    public bool IsOSPlatform(OSPlatform platform)
    {
        return RuntimeInformation.IsOSPlatform(platform);
    }
}
