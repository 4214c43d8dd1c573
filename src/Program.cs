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
        /// Private key in Base64Forman, werden bei Schreiben und Lesen des Tokens eingesetzt.
        /// </summary>
        public static string Secret { get; set; }
        
        
        /// <summary>
        /// Zertifikat in Base64Forman, für den Zugriff auf die eingebaute Web-API.
        /// </summary>
        private const string Pfx = "MIIELAIBAzCCA+IGCSqGSIb3DQEHAaCCA9MEggPPMIIDyzCCAoIGCSqGSIb3DQEHBqCCAnMwggJvAgEAMIICaAYJKoZIhvcNAQcBMFcGCSqGSIb3DQEFDTBKMCkGCSqGSIb3DQEFDDAcBAiu0Le/c27REAICCAAwDAYIKoZIhvcNAgkFADAdBglghkgBZQMEASoEENzn0qOKec1/9hq5qgMplp+AggIA21E6rHw6uN15xWe1SyS7gyLd5KgVGJmtAaJjGObid6Kohe8iINOu0I5k1VX/iyrBgfsMdq+dx136ZDqg87JA1fq19rhQyLSqjmABFOyGNW5KS8F7ZcMJ7hVzkUpbxPY6+2DIMn2y/87jhvjX+98ITXteVFyJ1x/XxhSitiNYhvnDe0f6UqNjV49ooqxEIfyO+SFn2tzXzsRGnksfkdZcaQxejK2Q5zegFS0GZwASVozPJVyHJ/Teokepkgb488zUt/2I7Euxym1zon0t0srzSGKz1VAxjWJgaHeU0oYf+s0f7FgBZEyS3RNBOoataY0AT1yICVqEplMeM9C5weyP2LU7LU0GAN80+g74dqGVA+lILgQgDx1Y7TvCbbQjn2i9lPNT7XTs4wvwal8wCD9WM41dgTcNFBUdlhB1Aj9HJg4fwm5jwfMg0sv7BTe391TrJrnwEdMhubmqkIQfaUbuIJxNzy9Yn7OEuYMghIMvoTnMRM4CQtLJFGw+E57O6lBTGQQyg1JisQpRHJ2NK9arcX4r0sd/31hvZynNC50qam0PTIw0mrXJD+BNX3EABWm/f6Cv2Oyxzdy+/yxqpmg3SWNo0h8wNjvqSGR4GIkRSB9KkPetaHrpsPeXREQjqNpYpLFSrcA0eZGsXuAIbgO06tTG/mU5vadQ5ymsWGTo9iwwggFBBgkqhkiG9w0BBwGgggEyBIIBLjCCASowggEmBgsqhkiG9w0BDAoBAqCB7zCB7DBXBgkqhkiG9w0BBQ0wSjApBgkqhkiG9w0BBQwwHAQIQq3tR9VG79ICAggAMAwGCCqGSIb3DQIJBQAwHQYJYIZIAWUDBAEqBBC3qm3afDU8J1kFbPrWXUIuBIGQjxZAKW4Z71s2uLppOrZu5Z8cX4v/xPxRcZjtFcOtn8hsuc8SLWYXvFtLs0LbOQQiszCdM5ElsnWujdBqJwmzUE/zwye2qFVJcw9HnYPBP54oE7u/AeBjNIv0OvrVy9sIx9ifYT65oOdypEKc61isc2MUB6AdTXD12x4u3tw56zQ2oKJOhFaTALOyVLwcXufLMSUwIwYJKoZIhvcNAQkVMRYEFDDXgW7Ift49DFWjQkwbdBv8pm6pMEEwMTANBglghkgBZQMEAgEFAAQg3eH2advfOIi2WNzZMWRyxIFIoeWek6yCNdIvn2jQIPsECGUJjHeqbiNOAgIIAA==";
        
        /// <summary>
        /// Zertifikat in Base64Forman, für den Zugriff auf die eingebaute Web-API.
        /// </summary>
        private const string PfxNew = "MIIELAIBAzCCA+IGCSqGSIb3DQEHAaCCA9MEggPPMIIDyzCCAoIGCSqGSIb3DQEHBqCCAnMwggJvAgEAMIICaAYJKoZIhvcNAQcBMFcGCSqGSIb3DQEFDTBKMCkGCSqGSIb3DQEFDDAcBAgF0XpT4RizqQICCAAwDAYIKoZIhvcNAgkFADAdBglghkgBZQMEASoEEG7o1pBgnWZlGQsn7ShVPiGAggIA97UZM31dHZj4+kHkG0fWh9cfJh70MxN+k6/fg7aZ6Iz4TNmPO2BkASLgffzYfasXICx6sFLupIegYPnVKaZ/thR9gDorncZYTIdJVanuWZM363U2LiCVMoSyFQx0mR5ABNFwIs+yOdR1amD/A/Pk2+WC9dmE3Nr8ULGkXdy5KaCNvEQw1VwFD6P7HW1u0MeLbCUwAkEx4kAMp2TuTafbJnIxbs+5vJ7of1X0KstsZXO25bHQJyeVPRD+/qSQQ43fi71WgYoJGqLelKluO1jCPGB2dHlf3qXCMo7NFhHD/+c5xtELp4UdE5rSfVKOTx8x1XSKGXDY95wLwoO8iRT0Ru9zUXZxBZ7zojJWMy2D5M+RTu5VOrFk56dORKn5VT86aA2ppX0VES5meXRypydrLf+12wjQzp4ljyWXcKyUsFrPq+a0gvf8N3SYDXIW4FDVW2zwmJydYg+93EUybsOEOjgLQII1mEhbtfQlE+djBgjVR8zgxpzjg3KOTWfJ3GfIy0sn/pIeBOsqUYXYt96nas1r7OzN6jcycIglO3E1zvIFfAGNler68+FkkTyXGHB+TKr2luHSUiM/oFX2NjwnEg9a7tZslKFpgmn7WrRZT9sMJYBWrKAb0LDtNq9yq1F5BWQGEjSppAZxKOvzQqLYt/b+8PR2oMrMWoHIl58cldEwggFBBgkqhkiG9w0BBwGgggEyBIIBLjCCASowggEmBgsqhkiG9w0BDAoBAqCB7zCB7DBXBgkqhkiG9w0BBQ0wSjApBgkqhkiG9w0BBQwwHAQIm1XDJ4J4JBkCAggAMAwGCCqGSIb3DQIJBQAwHQYJYIZIAWUDBAEqBBCqBI5zu89XTqTmIOrZMxJGBIGQKevf+ScHdr3SkJ+3ejyj8K32dchjURc2rGfg0BBJG61aHIZW38YHNXbV2S317vSZJIQ8cQ7WQ+MzXt7ITszLMunTZXJpeAiWTJvyi+MApRncI81DZLTFB1vMkyMmskzWynmZ5pmeX19AbeMdid1ir84fWfabEA71ScljJdjjXqUEiPZABzhvSDsp7P+DExBOMSUwIwYJKoZIhvcNAQkVMRYEFAoNNdXQ5mnPvbDoAUy5k9Gqd4DMMEEwMTANBglghkgBZQMEAgEFAAQgN551lTFb5RepLoaCIJPqSRNNX2SF6dCkPvhWwPUUXgEECIlSKkrzH+VLAgIIAA==";

        /// <summary>
        /// Zertifikat in Base64Forman, für den Zugriff auf die eingebaute Web-API.
        /// </summary>
        private const string PfxNewDomain = "MIIELAIBAzCCA+IGCSqGSIb3DQEHAaCCA9MEggPPMIIDyzCCAoIGCSqGSIb3DQEHBqCCAnMwggJvAgEAMIICaAYJKoZIhvcNAQcBMFcGCSqGSIb3DQEFDTBKMCkGCSqGSIb3DQEFDDAcBAhGdr3YY5aYPwICCAAwDAYIKoZIhvcNAgkFADAdBglghkgBZQMEASoEEMs6KzIwsNXsKqcuf+/gj4eAggIAIw0AIS8a6byxxykp80drKIhCRAnappL+w+Rkayj48bLkQZ88g0nJT/XhqU/wWr3+cZtDYWFGwcN/H4ZnhmM7Vr1yXzxocNvmTnbRDnSwv3hUfPL0AVbj3YgI6MfLJPJUJ+2VOQGRvCnHyOPTFaq8KorAkZyrQH121hP0HetxgSUM31QCe8WaeHh2F81qrfRhQwaB9Ob5+bTED1VHGYgWfmWUaODp7bTZ1Y3fqrw1uyRvM/zv2MgOAykwZ0BXpDiNNlB3EaNPMUrq/ZVs5Ai7D6eJ016Gu66y3b1vdg7rgmx0/VrKm6okBAbddDdU4aiGJsMymrAl1/S+QAAT4N0W70y4ju4CoLm6tHhDzM7OzqwhEeT+OskLHt9RSaRj++TkEjX176nGRVfw5gyuUQEJW0eN2IBBO6tJfC1V6j1iFxJdEbFUEfpmdLg4v45FSzxGYa9GS11F6yiv8APA9rHjN+FAhDJbFATi18ji/QgTmKifeHRDcMwgu8X1A8ZqfOD9Eaq/gQfdLy4G1w6vqF/5DtJ7RlMf3Kj6vhACaZ3TREtcuRb8ZBC0e3/GUOZb8FvczclurKJwRrA4+lpMSwI5GUE/+WjP3Vvvg5i4+9UZZTjFoIEiCG+Vgm8hDd/tLTQ4xP6rLGSxP3gLj2RF7247nlD1lwaWYrw76Z0tJtx4YDkwggFBBgkqhkiG9w0BBwGgggEyBIIBLjCCASowggEmBgsqhkiG9w0BDAoBAqCB7zCB7DBXBgkqhkiG9w0BBQ0wSjApBgkqhkiG9w0BBQwwHAQIjtaRR4mctAYCAggAMAwGCCqGSIb3DQIJBQAwHQYJYIZIAWUDBAEqBBDvvkf7Zyl9/4SbQqikGbNTBIGQLnK2EvgfDcWyL7aGp9ZBAACZUzx7eVpXyfhR7X68LnPxoHmQm6tomR/NG9jahAJFVjD4YrDz+j8KWG6848G0pmZ3qFROnOjwWSKDLtBRGtKuma2xmUph6ObFhkhlqZlbUy7vHutWrPUrDeEU8nrXMh9IGmT8kgBs8vexuyDcTJiKk8bfdg57MwpO8ue/9tnfMSUwIwYJKoZIhvcNAQkVMRYEFEDdZwiQwcryOGUBUiFu4p2uktcWMEEwMTANBglghkgBZQMEAgEFAAQgwBYXitArfKMCsi1oaDyKbY2JRXBuJQAkrjrb84BEtx0ECETq/qY4FC/zAgIIAA==";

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
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = new(Convert.FromBase64String(Pfx), "VaultSynk-ST-2024");

            if(newPfx)
            {
                certificate = new(Convert.FromBase64String(PfxNew), "VaultSynk-ST-2026");
                Console.WriteLine("Neues Zertifikat wird verwendet");
            }

            if (newPfxDomain)
            {
                certificate = new(Convert.FromBase64String(PfxNewDomain), "VaultSynk-ST-2024");
                Console.WriteLine("Neues Zertifikat (Neue Domain) wird verwendet");
            }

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
            DoMainWork(args);
        }

        /// <summary>
        /// Einstiegspunkt für die Tests.
        /// </summary>
        internal static void RunTest(string[] args, HttpMessageHandler httpMessageHandler, IJsonConvertToHl7Facade hl7Converter = null, IJsonConvertToLdtFacade ldtConverter = null, string testname = null)
        {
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
            IPEndPoint[]? ipEndPoints = ipGlobalProperties.GetActiveTcpListeners();

            // Prüfen, ob der Port 8080 schon an einem anderen Prozess aktiv ist
            bool startWebApi = ipEndPoints.All(endpoint => endpoint.Port != 8080);

            WebServer server = null;

            if (args.Any(x => x.StartsWith("-noST")))
            {
                Console.WriteLine("Service fuer Softwaretoken-Service wird nicht gestartet!");
            }
            else if (startWebApi)
            {
                // Web-API einbinden
                server = CreateWebServer(args.Any(x => x.StartsWith("-newPFX")), args.Any(x => x.StartsWith("-newDomainPFX")));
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
                File.Move(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "Box.Applications.Synk.Loader.exe.tmp", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "Box.Applications.Synk.Loader.exe", true);
            }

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

            var appSettingsFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "appsettings.local.json";
            if (args.Contains("-appsettings"))
            {
                try
                {
                    var filePath = args[Array.IndexOf(args, "-appsettings") + 1];
                    if (!File.Exists(filePath))
                    {
                        throw new FileNotFoundException();
                    }
                    appSettingsFilePath = filePath;
                }
                catch (Exception ex)
                {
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
                settings.ReadSettingsFromUser(appSettingsFilePath);
            }

            // Argumente lesen und in die Einstellungen schreiben
            settings.ParseArgs(args);

            // Abbrechen, wenn noch keine appsettings vorhanden ist.
            if (!File.Exists(appSettingsFilePath))
            {
                return;
            }

            // Logging einrichten
            var outputTemplateFile = settings.IsRunByLoader ? "{Message:lj}{NewLine}{Exception}" : "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u4}]<{ThreadId}> [{SourceContext:l}] {Message:lj}{NewLine}{Exception}";
            var outputTemplate = settings.IsRunByLoader ? "{Message:lj}{NewLine}{Exception}" : "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u4}] {Message:lj}{NewLine}";
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (baseDir != null)
            {
                var filePath = Path.Combine(baseDir, "App_Data", "logs", "log" + _testname + ".txt");

                var hook = new LogFileNameHook(newName =>
                {
                    Log.Logger.Information("Erweitertes Logging in {newFileName}.", newName);
                });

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

            IHost runner = Startup.ConfigureAppSettings(Startup.CreateHostBuilder(settings, _httpMessageHandler, _hl7Converter, _ldtConverter, _testname), settings, appSettingsFilePath).Build();

            try
            {
                settings.Configuration = runner.Services.GetService<IConfiguration>();
                Secret = settings.Configuration.GetSection("BoxApi").GetValue<string>("Secret");
                _runner = runner;
                runner.Run();

                Log.CloseAndFlush();
            }
            finally
            {
                runner?.Dispose();
            }
        }
    }
}
