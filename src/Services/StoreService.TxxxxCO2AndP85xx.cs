using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using WebSensorParser.Verifiers;


namespace CdbIngestService.Services 
{
	public partial class StoreService
	{
		#region TxxxxCO2 INSERT

		/// <summary>
		/// Builds the DynamicParameters for the TxxxxCO2 stored procedure.
		/// </summary>
		/// <param name="verifier">The verified TxxxxCO2 data.</param>
		/// <param name="sampleDate">The timestamp from ConvertTimeStamp.</param>
		/// <param name="srcName">Device address (IP-based source identifier).</param>
		/// <param name="lastSampleFromIp">The IP address from which the sample was received.</param>
		/// <returns>Dapper.DynamicParameters containing all parameters for the stored procedure.</returns>
		private static DynamicParameters BuildTxxxxCO2CompleteSampleParameters(
			TxxxxCO2Verifier verifier,
			DateTime sampleDate,
			string srcName,
			string lastSampleFromIp)
		{
			// Checked before any parameter is built, so a blank source name throws instead of
			// reaching the key column.
			ArgumentException.ThrowIfNullOrWhiteSpace(srcName);

			var parameters = new DynamicParameters();
			//
			// Primary Key Fields
			parameters.Add("key_src_type", _sourceTypeDbValue, DbType.Int32);
			// src_name is capped at 255 ANSI characters and last_sample_from_ip at 50, so longer
			// values do not fit these parameter sizes.
			parameters.Add("src_name", srcName, DbType.AnsiString, size: 255);
			//
			parameters.Add("sample_date", sampleDate, DbType.DateTime);
			// PassKey is stored as serial_number and Device as sens_code; the same mapping is used
			// for P85xx.
			parameters.Add("serial_number", verifier.PassKey, DbType.Int32);
			parameters.Add("sens_code", verifier.Device, DbType.Int32);
			//
			// Boolean Table Entries
			parameters.Add("has_t", verifier.Diag.HasQuantity(TxHxDiag.QuantityEnum.Temp), DbType.Boolean);
			parameters.Add("has_rh", verifier.Diag.HasQuantity(TxHxDiag.QuantityEnum.RelHum), DbType.Boolean);
			parameters.Add("has_cv", verifier.Diag.HasQuantity(TxHxDiag.QuantityEnum.CompQuant), DbType.Boolean);
			// Pressure and binary inputs are always reported absent for this device, and alarms
			// always present, whatever the diagnostics say.
			parameters.Add("has_p", false, DbType.Boolean);
			parameters.Add("has_bin_inputs", false, DbType.Boolean);
			parameters.Add("has_alarms", true, DbType.Boolean);
			//
			// Unit Codes (unit strings used directly, such as %)
			parameters.Add("temp_unit_code", verifier.TempU, DbType.AnsiString, size: 50);
			parameters.Add("comp_quant_code", verifier.CompTypeCDB, DbType.AnsiString, size: 50);
			// With no pressure channel, the unit code is the placeholder "-" and value_p below is
			// always 0.0.
			parameters.Add("press_unit_code", "-", DbType.AnsiString, size: 50);
			//
			// Values and Result Codes
			parameters.Add("value_t", verifier.Temp, DbType.Double);
			parameters.Add("value_rh", verifier.RelHum, DbType.Double);
			parameters.Add("value_cv", verifier.CompQuant, DbType.Double);
			parameters.Add("value_p", 0.0, DbType.Double);
			//
			parameters.Add("value_co2", verifier.CO2, DbType.Int32);
			//
			// Relays
			parameters.Add("rel_1", false, DbType.Boolean);
			parameters.Add("rel_2", false, DbType.Boolean);
			//
			parameters.Add("bin_in_or_lev_1", verifier.Lev1, DbType.Boolean);
			parameters.Add("bin_in_or_lev_2", verifier.Lev2, DbType.Boolean);
			parameters.Add("bin_in_or_lev_3", verifier.Lev3, DbType.Boolean);
			//
			// Alarms
			parameters.Add("alarms_lo", new byte[] { verifier.AlarmsLo }, DbType.Binary, size: 1);
			parameters.Add("alarms_hi", new byte[] { verifier.AlarmsHi }, DbType.Binary, size: 1);
			//
			// Metadata
			parameters.Add("interval", verifier.Timer, DbType.Int32);
			parameters.Add("last_sample_from_ip", lastSampleFromIp, DbType.AnsiString, size: 50);
			//
			return parameters;
		}
		#endregion
		#region P85xx INSERT

		/// <summary>
		/// Inserts a complete P85xx sample using the stored procedure.
		/// </summary>
		/// <param name="verifier">The verified P85xx data.</param>
		/// <param name="sampleDate">The timestamp from ConvertTimeStamp.</param>
		/// <param name="srcName">Device address (IP-based source identifier).</param>
		/// <param name="lastSampleFromIp">The IP address from which the sample was received.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <returns>A task representing the asynchronous operation.</returns>
		public Task InsertP85xxCompleteSampleAsync( P85xxVerifier verifier, DateTime sampleDate, string srcName, string lastSampleFromIp, CancellationToken cancellationToken)
		{
			// Checked here because the builder dereferences verifier without its own check.
			ArgumentNullException.ThrowIfNull(verifier);

			DynamicParameters parameters = BuildP85xxCompleteSampleParameters(verifier, sampleDate, srcName, lastSampleFromIp);

			// The log context carries only identifying fields, not channel values, so a failed
			// insert can be traced to a device and sample time.
			return ExecuteInsertStoredProcedureAsync(operationName: nameof(InsertP85xxCompleteSampleAsync), procedureName: "dldb_writer.procInsertP85xxCompleteSample", parameters: parameters, logData: new
			{
				SerialNumber = verifier.PassKey,
				Device = verifier.Device,
				SampleDate = sampleDate,
				SrcName = srcName,
				LastSampleFromIp = lastSampleFromIp
			}, cancellationToken: cancellationToken);
		}


		/// <summary>
		/// Builds the DynamicParameters for the P85xx stored procedure.
		/// Maps 5 channels to the stored procedure format; channel 5 is always reported as unused.
		/// </summary>
		/// <param name="verifier">The verified P85xx data.</param>
		/// <param name="sampleDate">The timestamp from ConvertTimeStamp.</param>
		/// <param name="srcName">Device address (IP-based source identifier).</param>
		/// <param name="lastSampleFromIp">The IP address from which the sample was received.</param>
		/// <returns>Dapper.DynamicParameters containing all parameters for the stored procedure.</returns>
		private static DynamicParameters BuildP85xxCompleteSampleParameters( P85xxVerifier verifier,  DateTime sampleDate, string srcName, string lastSampleFromIp)
		{
			// Checked before any parameter is built, so a blank source name throws instead of
			// reaching the key column.
			ArgumentException.ThrowIfNullOrWhiteSpace(srcName);

			var parameters = new DynamicParameters();

			// Primary Key Fields
			parameters.Add("key_src_type", _sourceTypeDbValue, DbType.Int32);
			parameters.Add("src_name", srcName, DbType.AnsiString, size: 255);

			parameters.Add("sample_date", sampleDate, DbType.DateTime);
			parameters.Add("serial_number", verifier.PassKey, DbType.Int32);
			parameters.Add("sens_code", verifier.Device, DbType.Int32);

			// Presence Flags - 5 channels for P85xx
			parameters.Add("has_ch1", verifier.Diag.HasChannel(1), DbType.Boolean);
			parameters.Add("has_ch2", verifier.Diag.HasChannel(2), DbType.Boolean);
			parameters.Add("has_ch3", verifier.Diag.HasChannel(3), DbType.Boolean);
			parameters.Add("has_ch4", verifier.Diag.HasChannel(4), DbType.Boolean);
			// Channel 5 is always sent as absent, with "n/a" codes and a 0.0 value, so the
			// procedure gets all five channel slots filled.
			parameters.Add("has_ch5", false, DbType.Boolean); // Always unused
			parameters.Add("has_alarms", true, DbType.Boolean);

			// Quantity Codes - P85xx is temperature-only
			// For the unused channel, code is "n/a"
			parameters.Add("q_code_ch1", "P8xTemp", DbType.AnsiString, size: 50);
			parameters.Add("q_code_ch2", "P8xTemp", DbType.AnsiString, size: 50);
			parameters.Add("q_code_ch3", "P8xTemp", DbType.AnsiString, size: 50);
			parameters.Add("q_code_ch4", "P8xTemp", DbType.AnsiString, size: 50);
			parameters.Add("q_code_ch5", "n/a", DbType.AnsiString, size: 50); // Always unused

			// Unit Codes
			parameters.Add("u_code_ch1", verifier.TempU, DbType.AnsiString, size: 50);
			parameters.Add("u_code_ch2", verifier.TempU, DbType.AnsiString, size: 50);
			parameters.Add("u_code_ch3", verifier.TempU, DbType.AnsiString, size: 50);
			parameters.Add("u_code_ch4", verifier.TempU, DbType.AnsiString, size: 50);
			parameters.Add("u_code_ch5", "n/a", DbType.AnsiString, size: 50); // Always unused

			// Values
			parameters.Add("value_ch1", verifier.Temp1, DbType.Double);
			parameters.Add("value_ch2", verifier.Temp2, DbType.Double);
			parameters.Add("value_ch3", verifier.Temp3, DbType.Double);
			parameters.Add("value_ch4", verifier.Temp4, DbType.Double);
			parameters.Add("value_ch5", 0.0, DbType.Double); // Always unused

			// Alarms
			parameters.Add("alarms_lo", new byte[] { verifier.AlarmsLo }, DbType.Binary, size: 1);
			parameters.Add("alarms_hi", new byte[] { verifier.AlarmsHi }, DbType.Binary, size: 1);

			// Metadata
			parameters.Add("interval", verifier.Timer, DbType.Int32);
			parameters.Add("last_sample_from_ip", lastSampleFromIp, DbType.AnsiString, size: 50);

			return parameters;
		}
		
		#endregion
	}
}
