/*
 * Serilog file lifecycle hook that records the path and the underlying file name each time the
 * sink opens a log file, and reports the name to a callback given at construction.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Serilog.Core;
using Serilog.Sinks.File;

namespace Box.Applications.Synk.Helpers;
public class LogFileNameHook : FileLifecycleHooks
{
    public string LogFileName { get; private set; }
    public string LogFilePath { get; private set; }

    private readonly Action<string> _onChangedFileName;

    public LogFileNameHook(Action<string> onChangedFileName)
    {
        _onChangedFileName = onChangedFileName;
    }

    public override Stream OnFileOpened(string path, Stream underlyingStream, Encoding encoding)
    {
        LogFilePath = path;
        Type underlyingStreamType = underlyingStream.GetType();
        var fileStreamObj = underlyingStream;

        // The sink may pass its write-counting wrapper instead of the file stream, so its private
        // _stream field is read by reflection to reach the FileStream beneath.
        if (underlyingStreamType.FullName == "Serilog.Sinks.File.WriteCountingStream")
        {
            var fi = underlyingStreamType.GetField("_stream", BindingFlags.Instance
                | BindingFlags.NonPublic);
            fileStreamObj = fi.GetValue(underlyingStream) as Stream;
        }

        if (fileStreamObj is FileStream fileStream)
        {
            LogFileName = fileStream.Name;
        }

        // Runs on every open, even when no FileStream was found; the callback then gets the
        // previous or null LogFileName.
        _onChangedFileName(LogFileName);

        return base.OnFileOpened(path, underlyingStream, encoding);
    }
}
