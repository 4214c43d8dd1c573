/*
 * Builds the generic host for the service: it registers the services and the hosted Worker, and it
 * layers configuration from defaults, JSON files and command-line flags. CreateHostBuilder takes
 * optional substitutes for the HTTP handler and the HL7 and LDT converters; a null argument keeps
 * the built-in implementation. ConfigureAppSettings is an extension chained onto that builder. The
 * configuration step also works out the offline wait settings. A test name is added into the
 * report-log SQLite file name so that separate runs use separate databases.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Box.Applications.Synk.Helpers;
using Box.Applications.Synk.Helpers.Database;
using Box.Applications.Synk.Interfaces.Helpers;
using Box.Applications.Synk.Interfaces.Runnables;
using Box.Applications.Synk.Interfaces.WorkerServices;
using Box.Applications.Synk.Runnables;
using Box.Applications.Synk.WorkerServices;
using Box.Applications.Synk.Helpers.Extensions;
using JinianNet.JNTemplate;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Hosting;

namespace Box.Applications.Synk
{
	public static class Startup
	{
		/// <summary>
		/// The settings' CmdlineArgs feed the default builder, and the same settings object is
		/// registered as a singleton so every service gets this instance.
		/// </summary>
		public static IHostBuilder CreateHostBuilder(IRuntimeSettings settings, HttpMessageHandler httpHandler, IJsonConvertToHl7Facade hl7Converter, IJsonConvertToLdtFacade ldtConverter, string testname)
		{
			return Host.CreateDefaultBuilder(settings.CmdlineArgs)
				.UseConsoleLifetime()
				.ConfigureServices((hostContext, services) =>
				{
					services.AddSingleton(settings);
					// With a handler given, one shared HttpClient sends all its requests through
					// that handler.
					if (httpHandler != null)
					{
						services.AddSingleton(httpHandler);
						services.AddSingleton(new HttpClient(httpHandler));
					}
					else
					{
						// Without a handler, the container builds the single HttpClient itself.
						services.AddSingleton<HttpClient>();
					}
					services.AddSingleton<IBoxHelpers, BoxHelpers>();
					services.AddSingleton<IConnectionHelper, ConnectionHelper>();
					services.AddDataProtection();
					services.AddHostedService<Worker>();
					services.AddTransient<ISettingsHelpers, SettingsHelpers>();
					services.AddTransient<IOSHelper, OSHelper>();
					services.AddTransient<IBoxQueryHandler, BoxQueryHandler>();
					services.AddTransient<IRoutingProcessing, RoutingProcessing>();
					services.AddSingleton<ISynkFunctions, SynkFunctions>();
					// Each call of this delegate resolves from the provider, so it returns the one
					// singleton ISynkFunctions.
					services.AddTransient<Func<ISynkFunctions>>(s => () => s.GetService<ISynkFunctions>());
					//Services PdfProtocol
					services.AddTransient<IPdfProtocolCreator, PdfProtocolCreator>();
					// The creator is transient, so each call of this delegate yields a new
					// instance.
					services.AddTransient<Func<IPdfProtocolCreator>>(s => () => s.GetService<IPdfProtocolCreator>());

					if (hl7Converter == null)
					{
						services.AddTransient<IJsonConvertToHl7Facade, JsonConvertToHl7Facade>();
						services.AddTransient<Func<IJsonConvertToHl7Facade>>(s => () => s.GetService<IJsonConvertToHl7Facade>());
					}
					else
					{
						// A supplied converter is returned for every call, so all callers share
						// that one object.
						services.AddTransient<Func<IJsonConvertToHl7Facade>>(s => () => hl7Converter);
					}

					if (ldtConverter == null)
					{
						// Each call builds a new converter, passing the two strings as constructor
						// arguments and taking any other dependencies from the container.
						services.AddTransient<Func<string, string, IJsonConvertToLdtFacade>>(s => (exportingModule, exportingModuleVersion) => ActivatorUtilities.CreateInstance<JsonConvertToLdtFacade>(s, exportingModule, exportingModuleVersion));
					}
					else
					{
						services.AddTransient<Func<string, string, IJsonConvertToLdtFacade>>(s => (exportingModule, exportingModuleVersion) => ldtConverter);
					}
					services.AddTransient<IPdfPrinterFacade, PdfPrinterFacade>();
					services.AddTransient<IProcessFacade, ProcessFacade>();
					services.AddTransient<Func<IPdfPrinterFacade>>(s => () => s.GetService<IPdfPrinterFacade>());
					services.AddTransient<Func<IProcessFacade>>(s => () => s.GetService<IProcessFacade>());

					// Registered last, so the report-log context factory is added alongside the
					// services above.
					services.AddReportLogDatabaseService(testname);
				}).UseSerilog();
		}

		public static IHostBuilder ConfigureAppSettings(this IHostBuilder hostBuilder, IRuntimeSettings settings, string appsettingsLocal)
		{
			var args = settings.CmdlineArgs;

			// These go in first, so the JSON files and flags override them; "notSet" marks the
			// offline values as not yet resolved.
			var defaultParameters = new Dictionary<string, string>
			{
				{ "BoxApi:SecondaryDuration", "300" },
				{ "BoxApi:BaseUrl", "https://vault-box.example" },
				{ "BoxApi:SecondaryUrl", "https://vault-box-backup.example" },
				{ "BoxApi:OfflineWaitDurationUseDefault", "notSet" },
				{ "BoxApi:OfflineWaitDuration", "notSet" }
			};
			var cliParameters = new Dictionary<string, string>();
			string[] cliParameterNames = { "-baseUrl", "-secondaryUrl", "-secondaryDuration", "-offlineWaitDuration" };
			// Only flags present in the arguments are read, and each takes the argument that
			// follows it as its value.
			foreach (var arg in cliParameterNames.Where(args.Contains))
			{
				// The key is "BoxApi:" plus the flag name without dashes, run through
				// ToUpperFirstChar.
				cliParameters["BoxApi:" + arg.Replace("-", "").ToUpperFirstChar()] = args[Array.IndexOf(args, arg) + 1];
			}

			// Later sources override earlier ones, so flags beat both JSON files and the JSON
			// files beat the defaults. Both files are required and reload when changed.
			return hostBuilder.ConfigureAppConfiguration(configBuilder =>
			{
				//Aufbau der Configuration-Daten (die main-appsettings werden bei Programmstart automatisch hinzugefügt)
				configBuilder.AddInMemoryCollection(defaultParameters)
				.SetBasePath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))
				.AddJsonFile("appsettings.json", false, true)
				.AddJsonFile(appsettingsLocal, false, true)
				.AddInMemoryCollection(cliParameters);

				//Die Jetztmal aktuelle Konfiguration auslesen und schauen, ob man herausfinden kann, ob das OfflineWarteTimeout gewünscht ist:
				var config = configBuilder.Build();
				// The configuration built so far is read here to decide whether the offline
				// defaults must be added.
				var configSection = config.GetSection("BoxApi");
				var value = configSection.GetValue<string>("OfflineWaitDurationUseDefault");
				// This stays "notSet" only if no file or flag supplied a value.
				if (value == "notSet")
				{
					//If the Offlinetimer hasn't been set in the configs, then an entry is made to the memoryconfig so it doesn't try it again
					//(configuration things cannot be set within an IConfigurationBuilder method, so that's what the not set is for)
					int waitTime = -1;
					var isValidInteger = int.TryParse(configSection.GetValue<string>("OfflineWaitDuration"), out waitTime);
					// A value of "30" keeps 30 and stores UseDefault "False". A value of "0",
					// "abc" or "notSet" stores UseDefault "True" and a duration of "60".
					isValidInteger &= waitTime > 0;
					// Added after every other source, so this value overrides the earlier ones.
					configBuilder.AddInMemoryCollection(new Dictionary<string, string>{
					{ "BoxApi:OfflineWaitDurationUseDefault", (!isValidInteger).ToString() },
					});
					if (!isValidInteger)
					{
						configBuilder.AddInMemoryCollection(new Dictionary<string, string>{
						{ "BoxApi:OfflineWaitDuration", "60" },
						});
					}

				}
			});
		}
		private static void AddReportLogDatabaseService(this IServiceCollection services, string testname)
		{
			// Falls back to the working directory when the assembly location gives no directory.
			var exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory();
			// With testname "A", the database is reportlogA.db beside the executable. The factory
			// is registered as a singleton.
			services.AddDbContextFactory<ReportLogContext>(optionsBuilder => optionsBuilder.UseSqlite($"Data Source={Path.Combine(exePath, "reportlog" + testname + ".db")}"), ServiceLifetime.Singleton);

			// The delegate is the factory's CreateDbContext, so each call creates a new context
			// that the caller must dispose.
			services.AddSingleton<Func<IReportLogContext>>(s => s.GetRequiredService<IDbContextFactory<ReportLogContext>>().CreateDbContext);
		}
	}
}
