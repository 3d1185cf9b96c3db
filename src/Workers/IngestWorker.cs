/*
 * Consumes queued sensor payloads with a configurable number of concurrent loops and stores each
 * one in the database. A payload is parsed first as SOAP XML and dispatched by method to a
 * StoreService insert. Only if that throws XmlException is it decoded as UTF-8 JSON: arrays go to
 * the ULogger decoder, and other documents to one of two wifi-sensor-like decoders. Parse failures
 * are counted and written to the database event log. Storage failures after a successful parse are
 * handed to RetryScheduler until RetryCountLimit, then counted and logged. Cancellation from the
 * stopping token is rethrown so the loops end.
 */
using CdbIngestService.Configuration;
using CdbIngestService.Infrastructure;
using CdbIngestService.Logging;
using CdbIngestService.Services;
using Microsoft.Extensions.Options;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using WebSensorParser.Verifiers;
using static System.StringComparison;
using StringHelper = CdbIngestService.Helpers.StringHelper;
using Microsoft.Extensions.Logging;
using DataProcCommon.Converters.Common;
using DataProcCommon.Converters.ULogger;
using Newtonsoft.Json.Linq;
using EvranixIotConsumerCommon.Converters.WifiSensor;
using EvranixIotConsumerCommon.Converters.WebSensor2;
using static EvranixIotConsumerCommon.Model.Message.WifiSensorMessage;
using WebSensorParserNetStd.Converters;
using CdbIngestService.Converters;
using CdbIngestService.Logging.ServiceLogger;
using CdbIngestService.Database;
using CdbIngestService.Helpers;

namespace CdbIngestService.Workers
{

	public class IngestWorker : BackgroundService
	{
		private readonly IngestServiceOptions _options;
		private readonly IngestQueue _ingestQueue;
		private readonly RetryScheduler _retryScheduler;
		private readonly StoreService _storeService;
		private readonly Statistics _statistics;
		private readonly ILogger<IngestWorker> _logger;
		private readonly IDeduplicatedLogger<IngestWorker> _deduplicatedLogger;

		public IngestWorker(
			IOptions<IngestServiceOptions> options,
			IngestQueue ingestQueue,
			RetryScheduler retryScheduler,
			StoreService storeService,
			Statistics statistics,
			ILogger<IngestWorker> logger,
			IDeduplicatedLogger<IngestWorker> deduplicatedLogger
		)
		{
			// Options are read once here, so later configuration changes do not affect a running
			// worker.
			_options = options.Value;
			_ingestQueue = ingestQueue;
			_retryScheduler = retryScheduler;
			_storeService = storeService;
			_statistics = statistics;
			_logger = logger;
			_deduplicatedLogger = deduplicatedLogger;
		}

		protected override async Task ExecuteAsync(CancellationToken ct)
		{
			_logger.LogTrace("IngestSoapWorker started");

			// One consumer per degree of parallelism, numbered from 0, all reading the same queue;
			// with 0 the array is empty and ExecuteAsync finishes at once.
			Task[] workers = Enumerable.Range(0, _options.DegreeOfParallelism).
				Select(workerId => RunConsumerAsync(workerId, ct)).
				ToArray();


			try
			{
				// Completes only after every consumer loop ends; a cancellation exception from any
				// loop still passes through the finally.
				await Task.WhenAll(workers);
			}
			finally
			{
				_logger.LogTrace("IngestSoapWorker stopped");
			}
		}

		private async Task RunConsumerAsync(int workerId, CancellationToken ct)
		{
			// The loop ends when the queue's enumeration completes or ct is cancelled.
			await foreach (var item in _ingestQueue.ReadAllAsync(ct))
			{
				await ProcessItemAsync(item, workerId, ct);
			}
		}

		/// <summary>
		/// Keeps one failing item from ending its consumer loop: only cancellation of ct escapes.
		/// Other errors go to the deduplicated logger under discriminator 2, separate from
		/// discriminator 1 used for database event logging.
		/// </summary>
		private async Task ProcessItemAsync(IngestQueue.Item item, int workerId, CancellationToken ct)
		{
			try
			{
				await ProcessItemAsyncInternal(item, workerId, ct);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
				/* To get information about stop of the service */
				throw;
            }
			catch (Exception ex)
			{
				_deduplicatedLogger.LogErrorDeduplicated($"Processing sample failed:" + '\r' + '\n' + "payload:" + '\r' + '\n' + LogHelper.GetPayloadStrForLog(item?.Payload),
					TimeSpan.FromMinutes(_options.SuppressDuplicateErrorsForMinutes), ex, discriminator: 2);
			}
		}

		private async Task ProcessItemAsyncInternal(IngestQueue.Item item, int workerId, CancellationToken ct)
		{
			// Separates parse failures from storage failures; it becomes true just before each
			// store call, so an exception thrown while storing takes the retry path.
			bool succParsed = false;

			try
			{
				_logger.LogDebug("IngestSoapWorker processing at: {Time}, WorkerId={WorkerId}",
					DateTimeOffset.Now, workerId);

				// For example, a null LocalIp and LocalPort 443 give "SOAP server at ?:443".
				string srcName = $"SOAP server at {item.LocalIp ?? "?"}:{item.LocalPort}";

				XmlException xmlParseEx = null;
				object verifier = null;
				SoapMethodEnum method = SoapMethodEnum.none;
				// Only XmlException leads to the JSON attempt; any other exception from the parser
				// goes to the outer catch as a parse failure.
				try
				{
					(verifier, method) = DeviceSoapXmlParser.Parse(item.Payload);
				}
				catch (XmlException ex)
				{
					xmlParseEx = ex;
				}

				if (xmlParseEx is null)
				{
					succParsed = true;

					await StoreSoapXml(item, srcName, verifier, method, ct);

					_statistics.IncStoredSamples();
				}
				else
				{
					
					/* Try to process payload as Json */

					try
					{
						var unicString = Encoding.UTF8.GetString(item.Payload);
						// Payloads the helper accepts as beginning with '[' within 10 characters
						// go to the ULogger decoder; all others are classified by ParseType.
						if (StringHelper.StartsWithCharIgnoringLeadingWhitespaceWithinN(unicString, 10, '['))
						{
							var uLoggerMessage = new ULoggerDataSampleJsonDecoder().Parse(unicString);
							succParsed = true;
							await _storeService.InsertULoggerSampleAsync(uLoggerMessage, item.ArrivalUtcDt, srcName,
								item.RemoteIp, ct);

						}
						else
						{							
							// ParseType also returns the parsed object through its out parameter,
							// and both known types hand that object to their decoder.
							var jsonType = LikeWifiSensJsonDecoderHelper.ParseType(unicString, out JObject? jObject);

							switch (jsonType)
							{
								case LikeWifiSensJsonDecoderHelper.DataWifi1_0ReceivedJsonType.WinExpress_Generic0x0150:
									var wifiSensorMessage = WifiSensorJsonDecoder.Parse(jObject);
									succParsed = true;
									await _storeService.InsertWifiSensorSampleAsync(wifiSensorMessage, item.ArrivalUtcDt, srcName,
										item.RemoteIp, ct);
									break;
								case LikeWifiSensJsonDecoderHelper.DataWifi1_0ReceivedJsonType.WinExpress_Generic0x0151:
									var webSensor2Message = WebSensor2JsonDecoder.Parse(jObject);
									succParsed = true;
									await _storeService.InsertWebSensor2SampleAsync(webSensor2Message, item.ArrivalUtcDt, srcName,
										item.RemoteIp, ct);
									break;
								default:
									// Thrown before succParsed is set, so an unknown type counts
									// as a parse failure and is not retried.
									throw new InvalidDataException($"Wifi like payload arrived, but unknown json type ({jsonType}): " + unicString);
							}
						}
						// Counted only after the store call returns.
						_statistics.IncStoredSamples();
					}
					catch (Exception ex2) when ((xmlParseEx != null))
					{
						throw new AggregateException("Processing sample failed.", new Exception("Procesing JSON failed.", ex2),
							new Exception("Parsing XML failed.", xmlParseEx));
					}


				}

			}			
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				/* To get information about stop of the service */
				throw;
			}
			catch (Exception ex)
			{	
				try
				{
					// Parse failures are not retried: they are counted and, unless a duplicate
					// within the suppression window, written to the database event log.
					if (!succParsed)
					{
						_statistics.IncFailedParseRequests();
						if (_deduplicatedLogger.ShouldLog(TimeSpan.FromMinutes(_options.SuppressDuplicateErrorsForMinutes), ex, discriminator: 1))
						{
							await _storeService.InsertDbLogAsync($"Processing sample failed:" + '\r' + '\n' + "payload:" + '\r' + '\n' + LogHelper.GetPayloadStrForLog(item?.Payload) +
								'\r' + '\n' + "Exception:" + '\r' + '\n' + ex, DbEventLogLevel.Error,
								DbEventLogType.CdbIngestServiceErrors, ct);
						}
					}
					else
					{
						// With RetryCountLimit 3, items at counts 0, 1 and 2 are rescheduled as 1,
						// 2 and 3; at count 3 the item is treated as a final storage failure.
						if (item.RetryCount < _options.RetryCountLimit)
						{
							item.IncRetryCount();

							await _retryScheduler.ScheduleAsync(item, ct);
							_logger.LogTrace(ex,
								"Failed to process sample. Scheduled for retry. RetryCount={RetryCount}, NextAttemptUtc={NextAttemptUtc}",
								item.RetryCount, item.NextAttemptUtc);

							// Returning swallows the exception; the scheduler owns the item from
							// here.
							return;
						}
						else
                        {
							_statistics.IncFailedStoreSamples();

							// Stays false only if writing the event log throws; a skipped
							// duplicate still counts as logged, so the failure is then recorded
							// only in statistics.
							bool succLoggedIntoDbEventLog = false;
							try
							{
								if (_deduplicatedLogger.ShouldLog(TimeSpan.FromMinutes(_options.SuppressDuplicateErrorsForMinutes), ex, discriminator: 1))
								{
									await _storeService.InsertDbLogAsync($"Processing sample failed:" + '\r' + '\n' + "payload:" + '\r' + '\n' + LogHelper.GetPayloadStrForLog(item?.Payload) +
										'\r' + '\n' + "Exception:" + '\r' + '\n' + ex, DbEventLogLevel.Error,
										DbEventLogType.CdbIngestServiceErrors, ct);
								}

								succLoggedIntoDbEventLog = true;
							}
							catch
							{
								// Save of log into database failed.
							}

							if (!succLoggedIntoDbEventLog)
							{
								// Rethrows the processing exception, so ProcessItemAsync logs it
								// when the database log could not be written.
								throw;
							}
						}
					}
				}
				catch
                {
					throw ex;
				}
				

            }
		}

		private async Task StoreSoapXml(IngestQueue.Item item, string srcName, object verifier, SoapMethodEnum method,
			CancellationToken ct)
		{
			// Methods sharing a verifier type share an insert, such as Hx2xx and Hx4xx. The
			// default case runs after succParsed is set, so an unmapped method is retried like a
			// storage failure.
			switch (method)
			{
				case SoapMethodEnum.Hx2xx:
				case SoapMethodEnum.Hx4xx:
					await _storeService.InsertTxHxCompleteSampleAsync((verifier as HxxxxVerifier), item.ArrivalUtcDt, srcName, item.RemoteIp, ct);
					break;
				case SoapMethodEnum.Txxxx:
					await _storeService.InsertTxxxxCompleteSampleAsync((verifier as TxxxxVerifier), item.ArrivalUtcDt, srcName, item.RemoteIp, ct);
					break;
				case SoapMethodEnum.Hx2xxCO2:
				case SoapMethodEnum.Hx0xxCO2:
					await _storeService.InsertHxxxxCO2CompleteSampleAsync((verifier as HxxxxCO2Verifier), item.ArrivalUtcDt, srcName, item.RemoteIp, ct);
					break;
				case SoapMethodEnum.Tx1xxCO2:
					await _storeService.InsertTxxxxCO2CompleteSampleAsync((verifier as TxxxxCO2Verifier), item.ArrivalUtcDt, srcName, item.RemoteIp, ct);
					break;
				case SoapMethodEnum.P85xx:
					await _storeService.InsertP85xxCompleteSampleAsync((verifier as P85xxVerifier), item.ArrivalUtcDt, srcName, item.RemoteIp, ct);
					break;
				case SoapMethodEnum.P8xxxTRh:
					await _storeService.InsertP8xxxTRhCompleteSampleAsync((verifier as P8xxxVerifier), item.ArrivalUtcDt, srcName, item.RemoteIp, ct);
					break;
				case SoapMethodEnum.P4020s:
					await _storeService.InsertMsxSampleAsync((verifier as MSxVerifier), item.ArrivalUtcDt, srcName, item.RemoteIp, ct);
					break;
				case SoapMethodEnum.P2520:
					await _storeService.InsertP2520SampleAsync((verifier as P2520Verifier), item.ArrivalUtcDt, srcName, item.RemoteIp, ct);
					break;
				case SoapMethodEnum._3rdPartyDev:
					await _storeService.Insert3rdPtyDevSampleAsync((verifier as _3rdPtyDevVerifier), item.ArrivalUtcDt, srcName, item.RemoteIp, ct);
					break;
				case SoapMethodEnum.P8xxxBinIn:
					await _storeService.InsertP8xxxBinInSampleAsync((verifier as P8xxxBinInVerifier), item.ArrivalUtcDt, srcName, item.RemoteIp, ct);
					break;
				default:
					throw new NotImplementedException($"Not implemented for SOAP method {method}");
			}
		}
	}
}
