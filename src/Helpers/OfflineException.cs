/*
 * Exception type that carries no message or extra data.
 */
using System;

namespace Box.Applications.Synk.Helpers;

public class OfflineException : Exception
{
    public OfflineException()
    {
    }
}
