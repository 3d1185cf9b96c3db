// Part of the SQL Server stand-in (stubs/SqlServer), which plays MS SQL Server with the datalogger
// database: the stored procedures the service calls, with their parameter lists and rights, the
// ...DataToTmp staging per session and the stored rows, appended as JSON lines per procedure.
using System.Globalization;
using System.Text.Json;

namespace SqlServerStandIn;

internal sealed class Datalogger(SqlServerSettings settings)
{
    private static readonly string[] TxHxSample =
    [
        "key_src_type", "src_name", "sample_date", "serial_number", "sens_code", "has_t", "has_rh", "has_cv", "has_p",
        "has_bin_inputs", "has_alarms", "temp_unit_code", "comp_quant_code", "press_unit_code", "value_t", "value_rh",
        "value_cv", "value_p", "value_co2", "rel_1", "rel_2", "bin_in_or_lev_1", "bin_in_or_lev_2", "bin_in_or_lev_3",
        "alarms_lo", "alarms_hi", "interval", "last_sample_from_ip"
    ];

    private static readonly string[] P85xxSample =
    [
        "key_src_type", "src_name", "sample_date", "serial_number", "sens_code", "has_ch1", "has_ch2", "has_ch3", "has_ch4",
        "has_ch5", "has_alarms", "q_code_ch1", "q_code_ch2", "q_code_ch3", "q_code_ch4", "q_code_ch5", "u_code_ch1",
        "u_code_ch2", "u_code_ch3", "u_code_ch4", "u_code_ch5", "value_ch1", "value_ch2", "value_ch3", "value_ch4",
        "value_ch5", "alarms_lo", "alarms_hi", "interval", "last_sample_from_ip"
    ];

    private static readonly string[] OnlineChannel =
    [
        "new_sample", "phys_chan_number", "id_generic_data_type", "description", "quantity_name", "data_unit",
        "decimal_places", "bin_desc_0", "bin_desc_1", "value", "state", "alarm_1", "alarm_2"
    ];

    private static readonly string[] OnlineSample =
    [
        "src_name", "date_time_soap", "sample_date", "serial_number", "name", "code", "alarms_1", "alarms_2", "flagsMask",
        "flags", "interval", "last_sample_from_ip"
    ];

    /// <summary>Every procedure the service calls, by schema-qualified name, with its parameters.</summary>
    private static readonly Dictionary<string, string[]> Procedures = new(StringComparer.OrdinalIgnoreCase)
    {
        ["dldb_writer.procInsertTxHxCompleteSample"] = TxHxSample,
        ["dldb_writer.procInsertP85xxCompleteSample"] = P85xxSample,
        ["dldb_writer.procInsertSoapMsDataToTmp"] =
        [
            "new_sample", "phys_chan_number", "description", "data_unit", "decimal_places", "bin_desc_0", "bin_desc_1",
            "mod_class", "value", "state", "alarm_1", "alarm_2"
        ],
        ["dldb_writer.procInsertSoapMs"] =
        [
            "src_name", "date_time_soap", "sample_date", "serial_number", "name", "code", "alarm_out", "alarms_1",
            "alarms_2", "interval", "last_sample_from_ip"
        ],
        ["dldb_writer.procInsertDynSensDataToTmp"] =
        [
            "new_sample", "phys_chan_number", "name", "data_unit", "decimal_places", "bin_desc_0", "bin_desc_1", "is_binary",
            "value", "state", "alarm_lo", "alarm_hi"
        ],
        ["dldb_writer.procInsertDynSens"] = ["src_name", "date_time", "serial_number", "sens_code", "interval", "last_sample_from_ip"],
        ["dldb_writer.procInsertOnlineWifiSensDataToTmp"] = OnlineChannel,
        ["dldb_writer.procInsertOnlineWifiSens"] = OnlineSample,
        ["dldb_writer.procInsertOnlineWS2DataToTmp"] = OnlineChannel,
        ["dldb_writer.procInsertOnlineWS2"] = OnlineSample,
        ["dldb_writer.procInsertOnlineULoggerDataToTmp"] = OnlineChannel,
        ["dldb_writer.procInsertOnlineULogger"] = [.. OnlineSample.Take(10), "BufferedModeMaxMessagesCnt", .. OnlineSample.Skip(10)],
        ["dldb_restricted_writer.procInsertEvent"] = ["id_event_level", "id_event_type", "description", "id_user", "origin"],
        ["dbo.procVerifyAllObjects"] = ["version_major", "version_minor", "all_exists", "keys_ok", "version_check_result"]
    };

    private const string StagingSuffix = "DataToTmp";
    private readonly object _fileLock = new();

    public void ExecuteProcedure(TdsConnection session, string requestedName, List<RpcParameter> parameters, TokenWriter response)
    {
        string name = requestedName.Replace("[", "").Replace("]", "");
        if (!name.Contains('.'))
        {
            name = "dbo." + name;
        }
        string shortName = name[(name.IndexOf('.') + 1)..];
        // Three-part names such as datalogger.dldb_writer.procInsertEvent are not found, and a
        // call made while another database is current fails with 2812; SQL Server runs a procedure
        // named with its database from any database.
        if (!session.Database.Equals(settings.Database, StringComparison.OrdinalIgnoreCase)
            || !Procedures.TryGetValue(name, out var declared))
        {
            session.Error(response, 2812, $"Could not find stored procedure '{requestedName}'.", procedure: shortName);
            return;
        }
        name = Procedures.Keys.First(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
        string schema = name[..name.IndexOf('.')];

        // EXECUTE rights come only from the configured role names here, and any login may run a
        // dbo procedure; SQL Server decides by the permissions granted on the object, its schema
        // or the database.
        if (schema != "dbo" && !settings.HasRole("dldb_writer") && !settings.HasRole("db_owner"))
        {
            session.Error(response, 229, $"The EXECUTE permission was denied on the object '{shortName}', database '{settings.Database}', schema '{schema}'.", procedure: shortName);
            return;
        }

        var args = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in parameters)
        {
            string paramName = p.Name.TrimStart('@');
            if (!declared.Contains(paramName, StringComparer.OrdinalIgnoreCase))
            {
                session.Error(response, 8145, $"@{paramName} is not a parameter for procedure {shortName}.", procedure: shortName);
                return;
            }
            // A parameter sent twice keeps its last value in this stub, where SQL Server rejects
            // the call with error 8143.
            args[declared.First(d => d.Equals(paramName, StringComparison.OrdinalIgnoreCase))] = p.Value;
        }
        string? missing = declared.FirstOrDefault(d => !args.ContainsKey(d));
        if (missing != null)
        {
            session.Error(response, 201, $"Procedure or function '{shortName}' expects parameter '@{missing}', which was not supplied.", procedure: shortName);
            return;
        }

        if (name == "dbo.procVerifyAllObjects")
        {
            int requested = (int)args["version_major"]! * 1000 + (int)args["version_minor"]!;
            var outputs = new Dictionary<string, object>
            {
                ["all_exists"] = true,
                ["keys_ok"] = true,
                ["version_check_result"] = Math.Sign(requested - (settings.DbVersionMajor * 1000 + settings.DbVersionMinor))
            };
            response.ReturnStatus(0);
            for (int i = 0; i < parameters.Count; i++)
            {
                string paramName = parameters[i].Name.TrimStart('@');
                if (parameters[i].IsOutput && outputs.TryGetValue(paramName, out var value))
                {
                    response.ReturnValue((ushort)i, parameters[i].Name, value);
                }
            }
            response.DoneToken(TokenWriter.DoneProc, 0);
            return;
        }

        if (name.EndsWith(StagingSuffix, StringComparison.Ordinal))
        {
            // Stages one channel row for the header procedure of the same name without the suffix.
            string header = name[..^StagingSuffix.Length];
            if (args["new_sample"] is true || !session.Staged.ContainsKey(header))
            {
                session.Staged[header] = new();
            }
            session.Staged[header].Add(args);
        }
        else
        {
            var row = new Dictionary<string, object?>(args);
            if (Procedures.ContainsKey(name + StagingSuffix))
            {
                row["channels"] = session.Staged.Remove(name, out var staged) ? staged : new List<Dictionary<string, object?>>();
            }
            Store(name, row);
        }
        response.ReturnStatus(0);
        response.DoneToken(TokenWriter.DoneProc, 0);
    }

    /// <summary>Appends one row as a JSON line to &lt;data folder&gt;/&lt;procedure name&gt;.jsonl.</summary>
    private void Store(string procedure, Dictionary<string, object?> row)
    {
        var buffer = new MemoryStream();
        using (var json = new Utf8JsonWriter(buffer))
        {
            WriteValue(json, row);
        }
        lock (_fileLock)
        {
            Directory.CreateDirectory(settings.DataFolder);
            using var file = new FileStream(Path.Combine(settings.DataFolder, procedure + ".jsonl"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            file.Write(buffer.ToArray());
            file.WriteByte((byte)'\n');
        }
    }

    private static void WriteValue(Utf8JsonWriter json, object? value)
    {
        switch (value)
        {
            case null:
                json.WriteNullValue();
                break;
            case bool b:
                json.WriteBooleanValue(b);
                break;
            case int i:
                json.WriteNumberValue(i);
                break;
            case long l:
                json.WriteNumberValue(l);
                break;
            case double d:
                json.WriteNumberValue(d);
                break;
            case DateTime dt:
                json.WriteStringValue(dt.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture));
                break;
            case byte[] bytes:
                json.WriteStringValue("0x" + Convert.ToHexString(bytes));
                break;
            case Dictionary<string, object?> row:
                json.WriteStartObject();
                foreach (var (key, item) in row)
                {
                    json.WritePropertyName(key);
                    WriteValue(json, item);
                }
                json.WriteEndObject();
                break;
            case List<Dictionary<string, object?>> rows:
                json.WriteStartArray();
                rows.ForEach(r => WriteValue(json, r));
                json.WriteEndArray();
                break;
            default:
                json.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                break;
        }
    }
}
