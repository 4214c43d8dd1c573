/*
 * Contract for runtime state shared across the program: the configuration, the command-line
 * arguments, settable paths, flags and strings, and methods that take the arguments and a local
 * appsettings name.
 */
namespace Box.Applications.Synk.Interfaces.WorkerServices;

public interface IRuntimeSettings
{
    IConfiguration Configuration { get; set; }

    string[] CmdlineArgs { get; }

    string ExportPath { get; set; }

    bool IsRunByLoader { get; set; }

    bool IsService { get; set; }

    bool IsSilent { get; set; }

    string SETDT { get; set; }

    string Version { get; set; }

    void ReadSettingsFromUser(string appsettingsLocal);

    void ParseArgs(string[] args);
}
