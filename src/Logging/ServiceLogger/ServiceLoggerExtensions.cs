/*
 * Registers the ServiceLogger pipeline on a logging builder. It binds options for the file and
 * resource-based event log sinks and for both formatters, registers three sinks and two formatters
 * as singletons, binds ServiceLoggerOptions to the provider's logging section, and adds
 * ServiceLoggerProvider. One overload binds by section path against the host configuration. The
 * other binds from sections of the IConfiguration it is given and also feeds that configuration's
 * Logging section to the builder. TryAddEnumerable adds the provider only once across repeated
 * calls, while sinks and formatters are added again on each call.
 */
using CdbIngestService.Logging.ServiceLogger.Formatters;
using CdbIngestService.Logging.ServiceLogger.Sinks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;


namespace CdbIngestService.Logging.ServiceLogger
{
    public static class ServiceLoggerExtensions
    {
        public static ILoggingBuilder AddServiceLogger(this ILoggingBuilder builder)
        {
            // first configure sinks, then configure loggerDefs
            builder.Services.AddOptions<FileSinkOptions>()
                .BindConfiguration("ServiceLogger:Sinks:File");

            builder.Services.AddOptions<ResourceBasedEventLogSinkOptions>()
                .BindConfiguration("ServiceLogger:Sinks:ResourceBasedEventLog");

            // register sinks
            builder.Services.AddSingleton<ISink, FileSink>();
            builder.Services.AddSingleton<ISink, ConsoleSink>();
            builder.Services.AddSingleton<ISink, ResourceBasedEventLogSink>();


            builder.Services.AddOptions<SimpleTextFormatterOptions>()
                .BindConfiguration("ServiceLogger:Formatters:SimpleTextFormatter");
            builder.Services.AddOptions<EventLogFormatterOptions>()
                .BindConfiguration("ServiceLogger:Formatters:EventLogFormatter");

            builder.Services.AddSingleton<IFormatter, SimpleTextFormatter>();
            builder.Services.AddSingleton<IFormatter, EventLogFormatter>();

            // The parameterless AddConfiguration registers the provider-configuration services
            // that RegisterProviderOptions needs to locate the provider's section.
            builder.AddConfiguration();

            // ServiceLoggerOptions is bound from the provider's section under Logging, found by
            // its full type name or the ServiceLogger alias, so MinLevel and LoggerDefs reload
            // with that configuration.
            LoggerProviderOptions.RegisterProviderOptions<ServiceLoggerOptions, ServiceLoggerProvider>(builder.Services);

            // register logger provider after sinks and binding config
            builder.Services.TryAddEnumerable(
                ServiceDescriptor.Singleton<ILoggerProvider, ServiceLoggerProvider>());

            return builder;
        }

        public static ILoggingBuilder AddServiceLogger(this ILoggingBuilder builder, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            ArgumentNullException.ThrowIfNull(builder);
            ArgumentNullException.ThrowIfNull(configuration);

            // Bind reads from the section object passed in, so this overload also works with a
            // configuration that is not registered in the container.
            builder.Services.AddOptions<FileSinkOptions>()
                .Bind(configuration.GetSection("ServiceLogger:Sinks:File"));

            builder.Services.AddOptions<ResourceBasedEventLogSinkOptions>()
                .Bind(configuration.GetSection("ServiceLogger:Sinks:ResourceBasedEventLog"));

            builder.Services.AddOptions<SimpleTextFormatterOptions>()
                .Bind(configuration.GetSection("ServiceLogger:Formatters:SimpleTextFormatter"));

            builder.Services.AddOptions<EventLogFormatterOptions>()
                .Bind(configuration.GetSection("ServiceLogger:Formatters:EventLogFormatter"));


            // ServiceLogger reads the configuration ("Logging" node from appsettings.json) to determine minimum log level
            builder.AddConfiguration(configuration.GetSection("Logging"));

            // ServiceLogger takes the last match when two sinks or formatters share a type, so
            // registration order decides which instance is used.
            builder.Services.AddSingleton<ISink, FileSink>();
            builder.Services.AddSingleton<ISink, ConsoleSink>();
            builder.Services.AddSingleton<ISink, ResourceBasedEventLogSink>();

            builder.Services.AddSingleton<IFormatter, SimpleTextFormatter>();
            builder.Services.AddSingleton<IFormatter, EventLogFormatter>();

            LoggerProviderOptions.RegisterProviderOptions<ServiceLoggerOptions, ServiceLoggerProvider>(builder.Services);

            builder.Services.TryAddEnumerable(
                ServiceDescriptor.Singleton<ILoggerProvider, ServiceLoggerProvider>());

            return builder;
        }
    }
}
