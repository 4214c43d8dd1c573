/*
 * Starts the program for both the normal and the test entry point. It may start an HTTPS web API
 * on port 8080 with a certificate from appsettings.json, and it promotes pending .tmp loader
 * files. It then resolves the local settings file, asking the user for values when that file is
 * missing, sets up Serilog console and rolling-file logging, and builds and runs the generic host
 * until it stops. The test entry stores its handler, converters and test name in static fields
 * before the shared path runs, so the host builder receives them. Secret, _server and _runner hold
 * the running state for other code.
 */
using Box.Applications.Synk.Helpers;
using Box.Applications.Synk.Interfaces.Helpers;
using Box.Applications.Synk.WorkerServices;
using EmbedIO;
using EmbedIO.WebApi;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;

namespace Box.Applications.Synk
{
    /// <summary>
    /// Hauptpunkt des Programms STC.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Private key in Base64Format, werden bei Schreiben und Lesen des Tokens eingesetzt.
        /// </summary>
        public static string Secret { get; set; }
        
        
        /// <summary>
        /// Einstellung mit dem Zertifikat in Base64Format (und <c>…Password</c> mit seinem Passwort), für den Zugriff auf die eingebaute Web-API.
        /// </summary>
        private const string Pfx = "Softwaretoken:Pfx";
        
        /// <summary>
        /// Einstellung mit dem Zertifikat in Base64Format (und <c>…Password</c> mit seinem Passwort), für den Zugriff auf die eingebaute Web-API.
        /// </summary>
        private const string PfxNew = "Softwaretoken:PfxNew";

        /// <summary>
        /// Einstellung mit dem Zertifikat in Base64Format (und <c>…Password</c> mit seinem Passwort), für den Zugriff auf die eingebaute Web-API.
        /// </summary>
        private const string PfxNewDomain = "Softwaretoken:PfxNewDomain";

        /// <summary>
        /// Http-Message-Handler für Testzwecke.
        /// </summary>
        private static HttpMessageHandler _httpMessageHandler = null;

        /// <summary>
        /// Referenz zum HL7-Converter für den Test.
        /// </summary>
        private static IJsonConvertToHl7Facade _hl7Converter = null;

        /// <summary>
        /// Referenz zum LDT-Converter für den Test.
        /// </summary>
        private static IJsonConvertToLdtFacade _ldtConverter = null;

        /// <summary>
        /// Benennung der Testprozesse.
        /// </summary>
        internal static string _testname;

        /// <summary>
        /// Eigentlicher Loop-Prozess des Arbeitsdienst STC.
        /// </summary>
        internal static IHost _runner = null;

        /// <summary>
        /// <see cref="WebServer"/> der eingebauten Web-API.
        /// </summary>
        internal static WebServer _server = null;

        /// <summary>
        /// Erzeugung der Web-API.
        /// </summary>
        private static WebServer CreateWebServer(bool newPfx = false, bool newPfxDomain = false)
        {
            // Reads appsettings.json from the folder of the executing assembly, not the working
            // directory, and apart from the host configuration built later. Each certificate's
            // password sits under its key plus "Password", e.g. "Softwaretoken:PfxPassword".
            var certificates = new ConfigurationBuilder().AddJsonFile(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "appsettings.json")).Build();
            // The default certificate is always loaded first, and the flags below may replace it.
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = new(Convert.FromBase64String(certificates[Pfx]), certificates[Pfx + "Password"]);

            // Set by any argument starting with "-newPFX".
            if(newPfx)
            {
                certificate = new(Convert.FromBase64String(certificates[PfxNew]), certificates[PfxNew + "Password"]);
                Console.WriteLine("Neues Zertifikat wird verwendet");
            }

            // Checked after newPfx, so if both flags are given the new-domain certificate is the
            // one used.
            if (newPfxDomain)
            {
                certificate = new(Convert.FromBase64String(certificates[PfxNewDomain]), certificates[PfxNewDomain + "Password"]);
                Console.WriteLine("Neues Zertifikat (Neue Domain) wird verwendet");
            }

            // Binds HTTPS on every host name at port 8080, the same port DoMainWork checks before
            // calling this, and serves ApiController under the /api route.
            var server = new WebServer(o => o
                    .WithCertificate(certificate)
                    .WithUrlPrefix("https://*:8080")
                    .WithMode(HttpListenerMode.EmbedIO))
                .WithCors()
                .WithLocalSessionManager()
                .WithWebApi("/api", m => m
                    .WithController<Controller.ApiController>());

            return server;
        }

        /// <summary>
        /// Einstiegspunkt für das Windows-Programm.
        /// </summary>
        public static void Main(string[] args)
        {
            // Production run, so the static test hooks stay null when the host builder is created.
            DoMainWork(args);
        }

        /// <summary>
        /// Einstiegspunkt für die Tests.
        /// </summary>
        internal static void RunTest(string[] args, HttpMessageHandler httpMessageHandler, IJsonConvertToHl7Facade hl7Converter = null, IJsonConvertToLdtFacade ldtConverter = null, string testname = null)
        {
            // These fields must be set before DoMainWork, which passes them to
            // Startup.CreateHostBuilder; _testname also becomes part of the log file name.
            _httpMessageHandler = httpMessageHandler;
            _hl7Converter = hl7Converter;
            _ldtConverter = ldtConverter;
            _testname = testname;

            DoMainWork(args);
        }

        /// <summary>
        /// Einstiegspunkt für den eigentlichen Programmablauf. Wird von <see cref="Main(string[])"/> und <see cref="RunTest(string[], HttpMessageHandler, IJsonConvertToHl7Facade, IJsonConvertToLdtFacade, string)"/> aufgerufen.
        /// </summary>
        private static void DoMainWork(string[] args)
        {
            // Liste von TCP-Listen-Ports laden
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            // A snapshot of TCP listeners across the whole machine, not only this process.
            IPEndPoint[]? ipEndPoints = ipGlobalProperties.GetActiveTcpListeners();

            // Prüfen, ob der Port 8080 schon an einem anderen Prozess aktiv ist
            bool startWebApi = ipEndPoints.All(endpoint => endpoint.Port != 8080);

            WebServer server = null;

            // Prefix match, so any argument starting with "-noST" skips the web API even when port
            // 8080 is free.
            if (args.Any(x => x.StartsWith("-noST")))
            {
                Console.WriteLine("Service fuer Softwaretoken-Service wird nicht gestartet!");
            }
            else if (startWebApi)
            {
                // Web-API einbinden
                server = CreateWebServer(args.Any(x => x.StartsWith("-newPFX")), args.Any(x => x.StartsWith("-newDomainPFX")));
                // The returned task is not awaited, so startup continues while the server runs
                // beside the host started further down.
                server.RunAsync();
                _server = server;
            }
            else
            {
                Console.WriteLine("Port 8080 in Benutzung: Service fuer Softwaretoken-Service nicht verfuegbar!");
            }

            // Aktualisierte Loader-Dateien übernehmen
            if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "Box.Applications.Synk.Loader.exe.tmp"))
            {
                // Overwrite is true, so a staged loader .exe.tmp replaces the current loader
                // executable at every start where one exists.
                File.Move(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "Box.Applications.Synk.Loader.exe.tmp", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "Box.Applications.Synk.Loader.exe", true);
            }

            // Same promotion for the loader DLL, checked independently of the .exe.
            if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "Box.Applications.Synk.Loader.dll.tmp"))
            {
                File.Move(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "Box.Applications.Synk.Loader.dll.tmp", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "Box.Applications.Synk.Loader.dll", true);
            }

            Console.WriteLine(@"
            ____   _________   ____ ___.____  ___________
            \   \ /   /  _  \ |    |   \    | \__    ___/
             \   Y   /  /_\  \|    |   /    |   |    |   
              \     /    |    \    |  /|    |___|    |   
               \___/\____|__  /______/ |_______ \____|   
                            \/                 \/  BOX Synk v6    
            ");
            Console.WriteLine("VAULT Synk");

            // Default settings file beside the assembly, used unless a valid -appsettings path is
            // given.
            var appSettingsFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "appsettings.local.json";
            // Exact match here, unlike the StartsWith checks for the other flags.
            if (args.Contains("-appsettings"))
            {
                try
                {
                    // Takes the argument after the flag; if "-appsettings" is the last argument,
                    // the index is past the end and the exception falls into the catch.
                    var filePath = args[Array.IndexOf(args, "-appsettings") + 1];
                    if (!File.Exists(filePath))
                    {
                        // A path to a missing file is handled like a missing value, reaching the
                        // same fallback.
                        throw new FileNotFoundException();
                    }
                    appSettingsFilePath = filePath;
                }
                catch (Exception ex)
                {
                    // Resets to the default path, since filePath may never have been assigned.
                    appSettingsFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "appsettings.local.json";
                    Console.WriteLine("Konnte angegebenen Dateipfad zum Parameter -appsettings nicht verarbeiten!");
                    Console.WriteLine("Versuche Defaultwert " + appSettingsFilePath + ".");
                    Console.WriteLine("Fehler: " + ex.Message);
                }
            }

            RuntimeSettings settings = new();
            // Einlesen der User-Prompts nur, wenn noch keine appsettings.local.json
            if (!File.Exists(appSettingsFilePath))
            {
                // User prompts run only when the chosen settings file does not exist yet.
                settings.ReadSettingsFromUser(appSettingsFilePath);
            }

            // Argumente lesen und in die Einstellungen schreiben
            settings.ParseArgs(args);

            // Abbrechen, wenn noch keine appsettings vorhanden ist.
            if (!File.Exists(appSettingsFilePath))
            {
                // Checked again after prompting and argument parsing, so the program ends without
                // logging or a host if the file still is not there.
                return;
            }

            // Logging einrichten
            var outputTemplateFile = settings.IsRunByLoader ? "{Message:lj}{NewLine}{Exception}" : "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u4}]<{ThreadId}> [{SourceContext:l}] {Message:lj}{NewLine}{Exception}";
            // When started by the loader, both templates reduce to message and exception.
            // Otherwise the console gets timestamp, level and message, while the file template
            // also adds thread id and source context.
            var outputTemplate = settings.IsRunByLoader ? "{Message:lj}{NewLine}{Exception}" : "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u4}] {Message:lj}{NewLine}";
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (baseDir != null)
            {
                // With _testname "A" the base name is App_Data/logs/logA.txt; with null it is
                // log.txt, because concatenating null adds nothing, and the daily rolling sink
                // adds a period suffix to this name.
                var filePath = Path.Combine(baseDir, "App_Data", "logs", "log" + _testname + ".txt");

                // The callback logs the new file name it is given, so the console shows where
                // extended logging continues.
                var hook = new LogFileNameHook(newName =>
                {
                    Log.Logger.Information("Erweitertes Logging in {newFileName}.", newName);
                });

                // The console takes Information and above, the file Debug and above. Files are
                // capped at 1,073,741,824 bytes (1024³), roll daily, and at most 90 are kept.
                // Hosting lifetime, the data protection key manager and Entity Framework Core are
                // limited to Warning.
                Log.Logger = new LoggerConfiguration()
                    .WriteTo.Console(restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information, outputTemplate: outputTemplate, theme: Serilog.Sinks.SystemConsole.Themes.AnsiConsoleTheme.Literate)
                    .WriteTo.File(filePath,
                        restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Debug,
                        outputTemplate: outputTemplateFile,
                        fileSizeLimitBytes: 1_073_741_824, // 1 GB
                        retainedFileCountLimit: 90,
                        rollingInterval: RollingInterval.Day,
                        hooks: hook)
                    .MinimumLevel.Override("Microsoft.Hosting.Lifetime", Serilog.Events.LogEventLevel.Warning)
                    .MinimumLevel.Override("Microsoft.AspNetCore.DataProtection.KeyManagement.XmlKeyManager", Serilog.Events.LogEventLevel.Warning)
                    .MinimumLevel.Override("Microsoft.EntityFrameworkCore", Serilog.Events.LogEventLevel.Warning)
                    .CreateLogger();

                Log.Logger.Information("Logging gestartet.");
            }

            // The host builder gets the parsed settings plus the test hooks, and
            // ConfigureAppSettings receives the resolved settings file path before Build.
            IHost runner = Startup.ConfigureAppSettings(Startup.CreateHostBuilder(settings, _httpMessageHandler, _hl7Converter, _ldtConverter, _testname), settings, appSettingsFilePath).Build();

            try
            {
                // Takes the configuration from the built host, so Secret comes from the merged
                // sources, read as key "Secret" in section "BoxApi".
                settings.Configuration = runner.Services.GetService<IConfiguration>();
                Secret = settings.Configuration.GetSection("BoxApi").GetValue<string>("Secret");
                // Stored before Run, which blocks, so other code can reach the host while it is
                // running.
                _runner = runner;
                runner.Run();

                // Reached only when Run returns normally; on an exception, the finally block
                // disposes the host without flushing the log.
                Log.CloseAndFlush();
            }
            finally
            {
                runner?.Dispose();
            }
        }
    }
}
