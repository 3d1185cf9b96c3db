/*
 * Builds the web host that runs as a Windows service and reports startup failures through a
 * console logger created before the host exists. The logger reads only appsettings.json and the
 * optional Production file. It registers options sections, the Kestrel and client-certificate
 * setup, the ingest queue with its consumer and retry workers, storage, statistics and logging,
 * then wires lifetime hooks and the HTTP pipeline. Any startup exception other than cancellation
 * is logged as critical and rethrown; otherwise Main blocks in Run until the host stops.
 */
using CdbIngestService.Configuration;
using CdbIngestService.Database;
using CdbIngestService.Endpoints;
using CdbIngestService.Helpers;
using CdbIngestService.Hosting;
using CdbIngestService.Infrastructure;
using CdbIngestService.Logging;
using CdbIngestService.Logging.ServiceLogger;
using CdbIngestService.Security.Certs;
using CdbIngestService.Security.Middleware;
using CdbIngestService.Services;
using CdbIngestService.Workers;
using DataProcCommon.Converters.Common;
using DataProcCommon.Converters.ULogger;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using System.Security.Authentication;
using EvranixIotConsumerCommon.Converters.WebSensor2;
using EvranixIotConsumerCommon.Converters.WifiSensor;
using WebSensorParser.Verifiers;
using WebSensorParserNetStd.Converters;
using static Newtonsoft.Json.Linq.JObject;
using static System.Net.Mime.MediaTypeNames;
using static EvranixIotConsumerCommon.Model.Message.WifiSensorMessage;

namespace CdbIngestService
{
	public class Program
	{
		public static void Main(string[] args)
		{
			// Workaround for https://github.com/dotnet/aspnetcore/issues/4976
			Environment.SetEnvironmentVariable("ASPNETCORE_URLS", null);




			// Empty Args and a fixed Production environment mean command-line arguments and
			// environment settings cannot change the environment name, so
			// appsettings.Production.json is the only environment file looked for.
			var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                /* Working directory for Windows Service: C:\Windows\system32
                 * Unless we set this value explicitely, because of using WebApplication.CreateBuilder,
                 * ContentRootPath would be c:\Windows\system32 as well */
				ContentRootPath = AppContext.BaseDirectory,
				Args = [],
                EnvironmentName = Environments.Production
			});
            builder.Services.AddWindowsService(options =>
			{
				options.ServiceName = "dldbsoapsrv";
			});

			// Built separately because host logging does not exist until Build; sources added
			// later, such as the old SOAP server configuration, do not reach this logger.
			IConfigurationRoot bootstrapConfiguration = new ConfigurationBuilder().
				SetBasePath(builder.Environment.ContentRootPath).
				AddJsonFile("appsettings.json", optional: false, reloadOnChange: false).
				AddJsonFile($"appsettings.{builder.Environment.EnvironmentName}.json", optional: true, reloadOnChange: false).
				Build();


			// The using declaration keeps the factory alive until Main returns, which is after Run
			// ends.
			using var bootstrapLoggerFactory = LoggerFactory.Create(
				(loggingBuilder) =>
				{
					loggingBuilder.
						AddSimpleConsole(options =>
						{
							options.TimestampFormat = "MM.dd.yy HH:mm:ss UTCz ";
						}).
						AddConfiguration(
							bootstrapConfiguration.GetSection("Logging")								
						);
				}
			);

			// Used only in the catch below, to report configuration or registration failures.
			var startupLogger = bootstrapLoggerFactory.CreateLogger<Program>();
			WebApplication app;
			try
			{
				// Added before Build, so the options sections registered below can bind values
				// from this source.
				builder.Configuration.AddOldSoapServerConfiguration();

				builder.Services.Configure<HttpServerOptions>(builder.Configuration.GetSection("HttpServer"));
				builder.Services.Configure<KestrelWorkaroundsOptions>(builder.Configuration.GetSection("KestrelWorkarounds"));

				builder.Services.AddSingleton<CertsContainer>();
				// Registered as IConfigureOptions, so Kestrel's options are configured from the
				// container when the server is created after Build.
				builder.Services.AddSingleton<IConfigureOptions<KestrelServerOptions>, ConfigureKestrelOptions>();
				builder.Services.AddTransient<CliCertContextMiddleware>();
				builder.WebHost.UseKestrel();
                
				// GetValue<bool> yields false for a missing key, so both diagnostics stay off
				// unless configured.
				if (builder.Configuration.GetValue<bool>("Diagnostics:LogKestrelBadRequests"))
				{
					// The singleton plus a factory returning it make the hosted service and any
					// injected KestrelBadRequestDiagnostics the same instance;
					// AddHostedService<T>() alone would create a second one.
					builder.Services.AddSingleton<KestrelBadRequestDiagnostics>();
					builder.Services.AddHostedService<KestrelBadRequestDiagnostics>(sp =>
					{
						return sp.GetRequiredService<KestrelBadRequestDiagnostics>();
					});
				}

				if (builder.Configuration.GetValue<bool>("Diagnostics:RunTestWorker"))
				{
					builder.Services.AddHostedService<TestWorker>();
				}

				// Add services to the container.
				builder.Services.Configure<IngestServiceOptions>(builder.Configuration.GetSection("IngestService"));

				// Background services

				builder.Services.AddSingleton<IngestQueue>();
                builder.Services.AddHostedService<IngestWorker>();

				builder.Services.AddSingleton<RetryScheduler>();
				// Same single-instance pattern, so the RetryScheduler injected into IngestWorker
				// is the one the host runs.
				builder.Services.AddHostedService< RetryScheduler >(sp =>
				{
					return sp.GetRequiredService<RetryScheduler>();
				});

				builder.Services.Configure<StoreServiceOptions>(builder.Configuration.GetSection("StoreService"));
				builder.Services.AddSingleton<StoreService>();
				builder.Services.AddTransient<DatabaseDiagnosticsService>();

				builder.Services.AddSingleton<Statistics>();

				builder.Services.AddSingleton<ServiceLifetimeHooks>();

				// Removes the default providers, so log output goes only to the service logger
				// added next.
				builder.Logging.ClearProviders();
				builder.Logging.AddServiceLogger();
                // Open generic registration gives one DeduplicatedLogger<T> per category type,
                // each a singleton.
                builder.Services.AddSingleton(typeof(IDeduplicatedLogger<>), typeof(DeduplicatedLogger<>));

				app = builder.Build();

				// Registered after Build and before Run, so the hooks fire when the host finishes
				// starting and when it begins stopping.
				var appLifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();
				var hooks = app.Services.GetRequiredService<ServiceLifetimeHooks>();
				appLifetime.ApplicationStarted.Register(hooks.HandleOnStart);
				appLifetime.ApplicationStopping.Register(hooks.HandleOnStop);

				app.UseRouting();
				app.UseCliCertContext();
				app.MapIngestEndpoints();
				// The error handler logs the exception, which may be null if the feature is
				// absent, and answers 500 with an empty body.
				app.UseExceptionHandler(errorApp =>
				{
					errorApp.Run(context =>
					{
						var exceptionHandlerFeature = context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>();
						var exception = exceptionHandlerFeature?.Error;

						var logger = context.RequestServices.GetRequiredService<ILogger<Program>>();
						logger.LogError(exception, "HTTP request pipeline: Unhandled exception occurred:");
						context.Response.StatusCode = 500;
						return Task.CompletedTask;
					});
				});
			}
			catch (Exception ex) when (!(
				ex is OperationCanceledException
			))
			{
				startupLogger.LogCritical(ex, "Service incorrectly configured. Service startup is aborted.");				
				throw;
			}

			app.Run();
		}
	}
}
