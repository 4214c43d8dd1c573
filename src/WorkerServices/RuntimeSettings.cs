/*
 * Builds run settings from command-line flags, with an interactive console fallback that writes a
 * local JSON settings file. ParseArgs walks the arguments once and sets flags and values by exact
 * match or prefix. It then fills Version from a version.json beside the running assembly when no
 * VERSION argument was given. ReadSettingsFromUser prompts for API credentials and may also set
 * SETDT from a typed date.
 */
using System;
using System.IO;
using System.Reflection;
using Box.Applications.Synk.Interfaces.WorkerServices;
using Microsoft.Extensions.Configuration;

namespace Box.Applications.Synk.WorkerServices
{
    public class RuntimeSettings : IRuntimeSettings
    {
        public IConfiguration Configuration { get; set; }

        public string[] CmdlineArgs { get; private set; }

        public string ExportPath { get; set; }

        public bool IsRunByLoader { get; set; }

        public bool IsService { get; set; }

        public bool IsSilent { get; set; }

        public string SETDT { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// Leaves every setting at its default, but gives CmdlineArgs an empty array instead of
        /// null.
        /// </summary>
        public RuntimeSettings()
        {
            this.CmdlineArgs = Array.Empty<string>();
        }

        /// <summary>
        /// CmdlineArgs is assigned inside ParseArgs, which also resolves Version.
        /// </summary>
        public RuntimeSettings(string[] args)
        {
            ParseArgs(args);
        }

        public void ReadSettingsFromUser(string appsettingsLocal)
        {
            Console.WriteLine("SynkClientId:");
            Console.WriteLine("-----------------------------------");
            string synkClientId = Console.ReadLine();
            Console.WriteLine("BaseUrl:");
            Console.WriteLine("-----------------------------------");
            string baseUrl = Console.ReadLine();
            Console.WriteLine("Secret:");
            Console.WriteLine("-----------------------------------");
            string secret = Console.ReadLine();
            Console.WriteLine("Token:");
            Console.WriteLine("-----------------------------------");
            string token = Console.ReadLine();
            // The file is written only when none of the four answers is an empty string; otherwise
            // nothing is saved and the routing question is never asked.
            if (synkClientId != "" && baseUrl != "" && secret != "" && token != "")
            {
                // Replaces the whole file, and the answers go into the JSON text exactly as typed,
                // between quotes.
                File.WriteAllText(appsettingsLocal,
                    $"{{\"Logging\":{{\"LogLevel\":{{\"Default\": \"Information\",\"Microsoft\": \"Warning\",\"Microsoft.Hosting.Lifetime\": \"Information\"}}}},\"BoxApi\": {{\"SynkClientId\": \"{synkClientId}\",\"BaseUrl\": \"{baseUrl}\",\"Secret\": \"{secret}\", \"Token\": \"{token}\"}}}}");
                Console.WriteLine("Moechten Sie alte Routings auf abgerufen setzen? (J/N)");
                // Upper-casing lets "j" and "y" count as yes; a null read leaves confirm null,
                // which matches neither.
                string confirm = Console.ReadLine()?.ToUpper();
                if (confirm is "J" or "Y")
                {
                    Console.WriteLine(
                        "Bis zu welchem Datum moechten Sie die Routings auf abgerufen setzen? (dd.MM.yyyy)");
                    confirm = Console.ReadLine();
                    // Repeats until the input parses as a date under the current culture's rules,
                    // so any format that culture accepts passes, not only dd.MM.yyyy.
                    while (!DateTime.TryParse(confirm, out _))
                    {
                        Console.WriteLine("Das Datum entspricht nicht dem Format dd.MM.yyyy");
                        confirm = Console.ReadLine();
                    }

                    if (DateTime.TryParse(confirm, out _))
                    {
                        this.SETDT = confirm;
                    }
                }
            }
        }


        public void ParseArgs(string[] args)
        {
            // Each argument is tested against the checks below in order, and an argument that
            // matches none of them is ignored.
            this.CmdlineArgs = args;
            foreach (string arg in this.CmdlineArgs)
            {
                if (arg.StartsWith("SETDT:"))
                {
                    // Keeps only the text between the first and second colon; for example,
                    // "SETDT:01.01.2024" gives "01.01.2024".
                    this.SETDT = arg.Split(":")[1];
                }
                else if (arg == "LOADERRUN")
                {
                    this.IsRunByLoader = true;
                }
                else if (arg.StartsWith("VERSION:"))
                {
                    this.Version = arg.Split(":")[1];
                }
                else if (arg == "service")
                {
                    this.IsService = true;
                }
                else if (arg == "silent")
                {
                    this.IsSilent = true;
                }
                else if (arg == "-exportPath")
                {
                    try
                    {
                        // Takes the argument after the first "-exportPath". If that is the last
                        // argument, the index is out of range, the exception is swallowed and
                        // ExportPath stays unchanged.
                        string path = this.CmdlineArgs[Array.IndexOf(this.CmdlineArgs, arg) + 1];
                        if (path.EndsWith("\""))
                        {
                            path = path.Substring(0, path.Length - 1);
                        }

                        //hotfix remove silent and service
                        if (path.Contains(" silent"))
                        {
                            path = path.Replace(" silent", "");
                            this.IsSilent = true;
                        }

                        if (path.Contains(" service"))
                        {
                            path = path.Replace(" service", "");
                            this.IsService = true;
                        }

                        this.ExportPath = path;
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            if (this.Version == null)
            {
                // Cuts the assembly location just after its last separator, which gives its
                // directory with a trailing separator. If no separator is found, LastIndexOf
                // yields -1 and the result is empty.
                string path = Assembly.GetExecutingAssembly().Location.Substring(0,
                    Assembly.GetExecutingAssembly().Location
                        .LastIndexOf(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) + 1);
                // Needed for that empty case, which then becomes a lone separator.
                if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    path += Path.DirectorySeparatorChar.ToString();
                }

                // The file is optional, so when it is missing or has no Version key, Version stays
                // null.
                IConfigurationBuilder builder = new ConfigurationBuilder().SetBasePath(path)
                    .AddJsonFile("version.json", true, true);
                string version = builder.Build().GetSection("Version").Value;
                this.Version = version;
            }
        }
    }
}
