/*
 * Turns WebSensor2 messages into stored-procedure parameters and runs database inserts with
 * bounded retries. Channel alarms are packed one bit per channel, and state words are byte-swapped
 * before being written as two-byte binary values. Inserts flow through
 * ExecuteInsertStoredProcedureAsync into ExecuteWithRetryAsync, which opens a fresh connection per
 * attempt.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using CdbIngestService.Database;
using DataProcCommon;
using DataProcCommon.Model;
using DataProcCommon.Model.Message;
using Dapper;
using Microsoft.Extensions.Logging;

namespace CdbIngestService.Services
{
public partial class StoreService
{
	/// <summary>
	/// Throws on a null message or channel list, or a blank source name or serial number;
	/// lastSampleFromIp is passed as is.
	/// </summary>
	private static DynamicParameters BuildWebSensor2Parameters(
		WebSensor2Message message,
		IReadOnlyCollection<WebSensor2Channel> channels,
		DateTime arrivalUtcDt,
		string srcName,
		string lastSampleFromIp)
	{
		ArgumentNullException.ThrowIfNull(message);
		ArgumentNullException.ThrowIfNull(channels);
		ArgumentException.ThrowIfNullOrWhiteSpace(srcName);
		ArgumentException.ThrowIfNullOrWhiteSpace(message.Sn);

		var parameters = new DynamicParameters();
		var alarms1 = GetWebSensor2AlarmsByte(channels, 1);
		var alarms2 = GetWebSensor2AlarmsByte(channels, 2);
		var flagsMask = ConvertWebSensor2AStateToCdbFlags((ushort)message.AStateMask);
		var flags = ConvertWebSensor2AStateToCdbFlags((ushort)message.AStateReg);
		parameters.Add("src_name", srcName, DbType.AnsiString, size: 255);
		parameters.Add("date_time_soap", arrivalUtcDt, DbType.DateTime);
		// The device sample time is stored in the server's local time, while the arrival time is
		// passed as given.
		parameters.Add("sample_date", message.TimeDeviceSample.ToLocalTime(), DbType.DateTime);
		// int.Parse throws when the serial number is not a plain integer or does not fit in Int32.
		parameters.Add("serial_number", int.Parse(message.Sn), DbType.Int32);
		parameters.Add("name", string.Empty, DbType.AnsiString, size: 32);
		parameters.Add("code", message.Kind, DbType.Int32);

		parameters.Add("alarms_1", new[] { alarms1 }, DbType.Binary, size: 1);
		parameters.Add("alarms_2", new[] { alarms2 }, DbType.Binary, size: 1);
		parameters.Add("flagsMask", GetWebSensor2WordBytes(flagsMask), DbType.Binary, size: 2);
		parameters.Add("flags", GetWebSensor2WordBytes(flags), DbType.Binary, size: 2);

		parameters.Add("interval", message.Interval, DbType.Int32);
		parameters.Add("last_sample_from_ip", lastSampleFromIp, DbType.AnsiString, size: 50);
		
		return parameters;
	}

	/// <summary>
	/// Invalid readings are stored as the base constant minus the channel's error code, so each
	/// error code gets its own stored value.
	/// </summary>
	private static double GetWebSensor2DbValue(WebSensor2AnalogChannel channel)
	{
		if (!channel.IsValueCorrect)
		{
			return MS_VAL_ERR_BASE - channel.ValueError;
		}

		return channel.Value;
	}

	/// <summary>
	/// Packs one alarm flag per channel into a byte: channel Nr sets bit Nr - 1, so Alarm1 on
	/// channels 1 and 3 gives 0b0000_0101, which is 5. Channels outside 1..8 throw, and duplicate
	/// numbers set the same bit again. With no channels the loop never runs, so 0 is returned and
	/// alarmIndex goes unchecked.
	/// </summary>
	private static byte GetWebSensor2AlarmsByte(IEnumerable<WebSensor2Channel> channels, int alarmIndex)
	{
		byte result = 0;

		foreach (var channel in channels.OrderBy(c => c.Nr))
		{
			if (channel.Nr < 1 || channel.Nr > 8)
			{
				throw new ArgumentOutOfRangeException(nameof(channels), channel.Nr,
					"WebSensor2 physical channel number must be in range 1..8.");
			}

			var bitIndex = channel.Nr - 1;

			bool alarm;

			switch (alarmIndex)
			{
				case 1:
					alarm = channel.Alarm1;
					break;
				case 2:
					alarm = channel.Alarm2;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(alarmIndex));
			}

			if (alarm)
			{
				result |= (byte)(1 << bitIndex);
			}
		}

		return result;
	}
	
	/// <summary>
	/// Swaps the two bytes of the word, for example 0x1234 becomes 0x3412.
	/// </summary>
	private static ushort ConvertWebSensor2AStateToCdbFlags(ushort aState)
	{
		var low = (byte)aState;
		var high = (byte)(aState >> 8);

		return (ushort)((low << 8) + high);
	}
	/// <summary>
	/// Emits the high byte first, so a swapped 0x3412 is written as 0x34, 0x12, putting the
	/// device's original low byte first.
	/// </summary>
	private static byte[] GetWebSensor2WordBytes(ushort value)
	{
		var high = (byte)(value >> 8);
		var low = (byte)(value & 0xFF);

		return new[] { high, low };
	}
	
	/// <summary>
	/// Writes an event-log row with no user or origin, in one attempt with logging off, so any SQL
	/// error reaches the caller directly.
	/// </summary>
	public Task InsertDbLogAsync(
		string message,
		DbEventLogLevel level,
		DbEventLogType logType,
		CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(message);

		var parameters = new DynamicParameters();
		parameters.Add(
			name: "@id_event_level",
			value: (int)level);

		parameters.Add(
			name: "@id_event_type",
			value: (int)logType);

		parameters.Add(
			name: "@description",
			value: message,
			dbType: System.Data.DbType.String);

		parameters.Add(
			name: "@id_user",
			value: null,
			dbType: System.Data.DbType.Int32);

		parameters.Add(
			name: "@origin",
			value: null,
			dbType: System.Data.DbType.String,
			size: 255);

		return ExecuteInsertStoredProcedureAsync(
			operationName: "InsertDbLogAsync",
			procedureName: "dldb_restricted_writer.procInsertEvent",
			parameters: parameters,
			logData: null,
			cancellationToken: cancellationToken,
			disableLogging: true,
			customMaxAttempts: 1);
	}
	
	
	/// <summary>
	/// The lambda captures the same DynamicParameters object, so every retry sends the same values.
	/// </summary>
	private Task ExecuteInsertStoredProcedureAsync(
		string operationName,
		string procedureName,
		DynamicParameters parameters,
		object? logData,
		CancellationToken cancellationToken,
		bool disableLogging = false,
		int? customMaxAttempts = null)
	{
		return ExecuteWithRetryAsync(
			operationName,
			logData,
			(connection, ct) => ExecuteStoredProcedureAsync(connection, procedureName, parameters, ct),
			cancellationToken,
			disableLogging,
			customMaxAttempts);
	}
	
	/// <summary>
	/// Runs the operation on a new open connection per attempt; each connection is disposed when
	/// its attempt ends, before any delay.
	/// </summary>
	private async Task ExecuteWithRetryAsync(
		string operationName,
		object? logData,
		Func<SqlConnection, CancellationToken, Task> operation,
		CancellationToken cancellationToken,
		bool disableLogging = false,
		int? customMaxAttempts = null)
	{
		// Attempts are bounded to 1..5, so a configured 10 becomes 5 and 0 becomes 1.
		var maxAttempts = Math.Clamp(customMaxAttempts ?? _options.DbExecuteMaxAttemptsOnTransientErrors, 1, 5);
		// Attempt n waits delays[n - 1] after failing, so five attempts wait 1, 2, 3 and 5
		// seconds, 11 seconds in total.
		var delays = new[]
		{
			TimeSpan.FromSeconds(1),
			TimeSpan.FromSeconds(2),
			TimeSpan.FromSeconds(3),
			TimeSpan.FromSeconds(5)
		};

		for (var attempt = 1; attempt <= maxAttempts; attempt++)
		{
			try
			{
				await using var connection = new SqlConnection(_options.DbConStr);
				await connection.OpenAsync(cancellationToken);
				await operation(connection, cancellationToken);
				
				if (!disableLogging)
				{
					_logger.LogDebug("{OperationName} successfully executed. Data={@LogData}", operationName, logData);
				}

				return;
			}
			catch (SqlException ex) when (attempt < maxAttempts && IsTransient(ex))
			{
				// Only transient SQL errors before the last attempt are caught; other exceptions
				// propagate unchanged, and cancellation during the wait throws instead of
				// retrying.
				if (!disableLogging)
				{
					_logger.LogTrace(ex, "{OperationName} failed with transient SQL error on attempt {Attempt}/{MaxAttempts}. Data={@LogData}",
						operationName, attempt, maxAttempts, logData);
				}
				
				// prevent retrying on errors like broken database
				await Task.Delay(delays[attempt - 1], cancellationToken);
			}
		}

		throw new InvalidOperationException($"{operationName} failed after {maxAttempts} attempts.");
	}
	
	private static async Task ExecuteStoredProcedureAsync(
		IDbConnection connection,
		string procedureName,
		DynamicParameters parameters,
		CancellationToken cancellationToken)
	{
		await connection.ExecuteAsync(new CommandDefinition(
			commandText: procedureName,
			parameters: parameters,
			commandType: CommandType.StoredProcedure,
			flags: CommandFlags.Buffered,
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// An exception counts as transient when any of its SqlError entries carries one of the listed
	/// numbers.
	/// </summary>
	private static bool IsTransient(SqlException ex) =>
		ex.Errors.Cast<SqlError>().Any(error => error.Number is
			-2 or 53 or 1205 or 10053 or 10054 or 10060);

	private static int _sourceTypeDbValue = (int)SourceTypeEnum.SoapServer;
}
}
