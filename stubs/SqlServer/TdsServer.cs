// Part of the SQL Server stand-in (stubs/SqlServer), which plays MS SQL Server with the datalogger
// database: the TCP listener and the TDS connection (PRELOGIN with encryption on, TLS inside PRELOGIN
// packets, LOGIN7, then SQL batches and RPC requests), with the diagnostic statements the service runs.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>
/// Serves TDS on 127.0.0.1; Port 0 in the settings takes a free port (see Port after Start).
/// </summary>
public sealed class TdsServer : IDisposable
{
    private readonly SqlServerSettings _settings;
    private readonly TcpListener _listener;
    private readonly X509Certificate2 _certificate = CreateCertificate();
    private readonly CancellationTokenSource _stop = new();
    private readonly Datalogger _database;

    public TdsServer(SqlServerSettings settings)
    {
        _settings = settings;
        // Only the loopback address is served, unlike SQL Server, which listens on the addresses
        // its network configuration names.
        _listener = new TcpListener(IPAddress.Loopback, settings.Port);
        _database = new Datalogger(settings);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// The public part of the TLS certificate, written by Start: a client that is to validate the
    /// server trusts this file (for .NET on Linux, SSL_CERT_FILE names it).
    /// </summary>
    public string CertificateFile => Path.Combine(_settings.DataFolder, "tls-certificate.pem");

    public void Start()
    {
        Directory.CreateDirectory(_settings.DataFolder);
        File.WriteAllText(CertificateFile, _certificate.ExportCertificatePem());
        _listener.Start();
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try
                    {
                        await new TdsConnection(client.GetStream(), _settings, _database, _certificate).RunAsync(_stop.Token);
                    }
                    catch (Exception e) when (e is IOException or EndOfStreamException or OperationCanceledException or AuthenticationException)
                    {
                        // the client went away
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine($"SQL Server stand-in: connection failed: {e}");
                    }
                }
            });
        }
    }

    /// <summary>
    /// A self-signed certificate for the TLS the client asks for, naming this machine as the
    /// client does: localhost or 127.0.0.1.
    /// </summary>
    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}

/// <summary>
/// One client connection and its session: the current database and the channel rows staged by
/// the ...DataToTmp procedures.
/// </summary>
internal sealed class TdsConnection(Stream network, SqlServerSettings settings, Datalogger database, X509Certificate2 certificate)
{
    private const string ServerName = "SQLSTANDIN";
    private static readonly string[] SystemDatabases = ["master", "tempdb", "model", "msdb"];

    private string _loginDatabase = "master";

    public string Database { get; private set; } = "master";

    public Dictionary<string, List<Dictionary<string, object?>>> Staged { get; } = new(StringComparer.OrdinalIgnoreCase);

    public async Task RunAsync(CancellationToken ct)
    {
        var (type, _, _) = await TdsPackets.ReadMessageAsync(network, ct);
        if (type != TdsPackets.PreLogin)
        {
            throw new InvalidDataException("The first message is not PRELOGIN.");
        }
        await TdsPackets.WriteMessageAsync(network, TdsPackets.TabularResult, PreLoginResponse(), ct);

        // TLS 1.2: its handshake ends with the server's last flight, so no record of the server's
        // follows the switch from PRELOGIN packets to plain TLS.
        var wrap = new PreLoginWrapStream(network);
        using var tls = new SslStream(wrap);
        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = certificate,
            EnabledSslProtocols = SslProtocols.Tls12
        }, ct);
        wrap.Wrapping = false;

        var (loginType, _, login) = await TdsPackets.ReadMessageAsync(tls, ct);
        if (loginType != TdsPackets.Login7)
        {
            throw new InvalidDataException("LOGIN7 expected.");
        }
        var loginResponse = new TokenWriter();
        bool loggedIn = Login(login, loginResponse);
        await TdsPackets.WriteMessageAsync(tls, TdsPackets.TabularResult, loginResponse.ToArray(), ct);
        if (!loggedIn)
        {
            return;
        }

        while (true)
        {
            var (messageType, status, payload) = await TdsPackets.ReadMessageAsync(tls, ct);
            var response = new TokenWriter();
            // RESETCONNECTION / RESETCONNECTIONSKIPTRAN: a pooled connection is handed out again.
            if ((status & 0x18) != 0)
            {
                // Only the login database and the staged rows are reset in this stub; SQL Server
                // also resets SET options, temporary objects and other session state.
                Database = _loginDatabase;
                Staged.Clear();
                response.EnvChangeResetAck();
            }
            switch (messageType)
            {
                case TdsPackets.SqlBatch:
                    var batch = new TdsReader(payload);
                    batch.Position = batch.Int(); // ALL_HEADERS
                    Execute(batch.Unicode((payload.Length - batch.Position) / 2), new(), response, TokenWriter.Done);
                    break;
                case TdsPackets.Rpc:
                    Rpc(new TdsReader(payload), response);
                    break;
                case TdsPackets.Attention:
                    response.DoneToken(TokenWriter.Done, 0x0020);
                    break;
                default:
                    response.Error(40000, 16, $"The SQL Server stand-in does not take TDS messages of type 0x{messageType:X2}.", ServerName);
                    response.DoneToken(TokenWriter.Done, TokenWriter.DoneError);
                    break;
            }
            await TdsPackets.WriteMessageAsync(tls, TdsPackets.TabularResult, response.ToArray(), ct);
        }
    }

    private byte[] PreLoginResponse()
    {
        var v = Version.Parse(settings.ProductVersion);
        // The client's PRELOGIN options go unread and ENCRYPTION is always answered with on, so
        // TLS covers the whole connection; SQL Server chooses from the client's request and its
        // own settings, and with encryption off on both sides protects only the login.
        byte[][] options =
        [
            [(byte)v.Major, (byte)v.Minor, (byte)(v.Build >> 8), (byte)v.Build, 0, 0], // VERSION
            [0x01], // ENCRYPTION: on
            [0x00], // INSTOPT
            [], // THREADID
            [0x00] // MARS
        ];
        var header = new MemoryStream();
        var data = new MemoryStream();
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            header.Write([(byte)i, (byte)((offset + data.Length) >> 8), (byte)(offset + data.Length), 0, (byte)options[i].Length]);
            data.Write(options[i]);
        }
        header.WriteByte(0xFF);
        header.Write(data.ToArray());
        return header.ToArray();
    }

    private bool Login(byte[] login, TokenWriter response)
    {
        var r = new TdsReader(login);
        byte[] FieldBytes(int at)
        {
            r.Position = at;
            int offset = r.UShort();
            int chars = r.UShort();
            r.Position = offset;
            return r.Bytes(chars * 2);
        }
        string Field(int at) => Encoding.Unicode.GetString(FieldBytes(at));

        r.Position = 8;
        int packetSize = r.Int();
        string user = Field(40);
        // Each password byte is sent with its nibbles swapped and XOR-ed with 0xA5.
        string password = Encoding.Unicode.GetString(FieldBytes(44).Select(Unscramble).ToArray());
        string requested = Field(68);

        if (user != settings.Login || password != settings.Password)
        {
            response.Error(18456, 14, $"Login failed for user '{user}'.", ServerName);
            response.DoneToken(TokenWriter.Done, TokenWriter.DoneError);
            return false;
        }
        // Naming master or another system database at login fails here, though USE accepts it
        // later; SQL Server opens any database the login may use.
        if (requested.Length > 0 && !(IsConfigured(requested) && settings.Roles.Count > 0))
        {
            response.Error(4060, 11, $"Cannot open database \"{requested}\" requested by the login. The login failed.", ServerName);
            response.DoneToken(TokenWriter.Done, TokenWriter.DoneError);
            return false;
        }

        _loginDatabase = Database = requested.Length == 0 ? "master" : settings.Database;
        response.EnvChange(1, Database, "master");
        response.EnvChangeCollation();
        // The client's packet size is echoed unchecked, while SQL Server keeps it within 512 to
        // 32767 bytes.
        response.EnvChange(4, packetSize.ToString(), "4096");
        var v = Version.Parse(settings.ProductVersion);
        response.LoginAck("Microsoft SQL Server", [(byte)v.Major, (byte)v.Minor, (byte)(v.Build >> 8), (byte)v.Build]);
        response.DoneToken(TokenWriter.Done, 0);
        return true;
    }

    private static byte Unscramble(byte b)
    {
        b ^= 0xA5;
        return (byte)((b >> 4) | ((b & 0x0F) << 4));
    }

    private bool IsConfigured(string name) => name.Equals(settings.Database, StringComparison.OrdinalIgnoreCase);

    private bool InConfiguredDatabase => IsConfigured(Database);

    /// <summary>
    /// One or more RPCs: stored procedures by name, or sp_executesql by its id (10).
    /// </summary>
    private void Rpc(TdsReader r, TokenWriter response)
    {
        r.Position = r.Int(); // ALL_HEADERS
        while (!r.End)
        {
            ushort nameLength = r.UShort();
            // Only sp_executesql (id 10) is known; sp_prepare, sp_execute and the other ids become
            // "?", which ExecuteProcedure turns into dbo.? and fails with error 2812.
            string name = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Unicode(nameLength);
            r.UShort(); // option flags
            var parameters = new List<RpcParameter>();
            while (!r.End && r.Peek() is not (0xFF or 0xFE or 0x80))
            {
                string paramName = r.BVarChar();
                byte status = r.Byte();
                parameters.Add(new RpcParameter(paramName, (status & 0x01) != 0, r.TypedValue()));
            }

            if (name == "sp_executesql")
            {
                var args = parameters.Skip(2).ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
                if (Execute((string)parameters[0].Value!, args, response, TokenWriter.DoneInProc))
                {
                    response.ReturnStatus(0);
                }
                response.DoneToken(TokenWriter.DoneProc, 0);
            }
            else
            {
                database.ExecuteProcedure(this, name, parameters, response);
            }

            if (!r.End)
            {
                r.Byte(); // batch separator
            }
        }
    }

    /// <summary>
    /// The text statements of the service's diagnostics, answered from the settings; false when
    /// the statement failed.
    /// </summary>
    private bool Execute(string sql, Dictionary<string, object?> args, TokenWriter response, byte doneToken)
    {
        // Statements are matched by substrings of the whitespace-collapsed text rather than
        // parsed: any text containing SERVERPROPERTY('ProductVersion') gets just the version, and
        // text matching no case gets error 102.
        string text = Regex.Replace(sql, @"\s+", " ").Trim();
        string[] intColumn = [""];
        Type[] oneInt = [typeof(int)];

        if (text.Contains("SERVERPROPERTY('ProductVersion')", StringComparison.OrdinalIgnoreCase))
        {
            response.ResultSet([""], [typeof(string)], [[settings.ProductVersion]], doneToken);
        }
        else if (text.Contains("FROM sys.databases", StringComparison.OrdinalIgnoreCase))
        {
            string name = args.GetValueOrDefault("@DATABASE") as string ?? string.Empty;
            var rows = new List<object?[]>();
            if (SystemDatabases.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                rows.Add([1]);
            }
            else if (IsConfigured(name))
            {
                rows.Add([settings.Roles.Count > 0 ? 2 : 0]);
            }
            response.ResultSet(intColumn, oneInt, rows, doneToken);
        }
        else if (Regex.Match(text, @"^USE \[(.*)\]$") is { Success: true } use)
        {
            string name = use.Groups[1].Value.Replace("]]", "]");
            if (!IsConfigured(name) && !SystemDatabases.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                return Error(response, 911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.", doneToken);
            }
            response.EnvChange(1, name, Database);
            Database = name;
            response.DoneToken(doneToken, 0);
        }
        else if (text.Contains("IS_SRVROLEMEMBER", StringComparison.OrdinalIgnoreCase))
        {
            // The statement is not evaluated; both flags come from the configured database roles.
            bool owner = InConfiguredDatabase && settings.HasRole("db_owner");
            bool reader = owner || (InConfiguredDatabase && settings.HasRole("dldb_reader"));
            bool writer = owner || (reader && settings.HasRole("dldb_writer"));
            response.ResultSet(["is_reader", "is_writer"], [typeof(int), typeof(int)], [[reader ? 1 : 0, writer ? 1 : 0]], doneToken);
        }
        else if (text.Contains("INFORMATION_SCHEMA.ROUTINES", StringComparison.OrdinalIgnoreCase))
        {
            // Only procVerifyAllObjects is reported as present; a query for any other routine gets
            // no rows, though ExecuteProcedure runs them.
            bool exists = InConfiguredDatabase && text.Contains("'procVerifyAllObjects'", StringComparison.OrdinalIgnoreCase);
            response.ResultSet(intColumn, oneInt, exists ? [[null]] : [], doneToken);
        }
        else if (text.Contains("FROM keyVersion", StringComparison.OrdinalIgnoreCase) && InConfiguredDatabase)
        {
            response.ResultSet(["major", "minor"], [typeof(int), typeof(int)], [[settings.DbVersionMajor, settings.DbVersionMinor]], doneToken);
        }
        else if (text.Contains("FROM keyVersion", StringComparison.OrdinalIgnoreCase))
        {
            return Error(response, 208, "Invalid object name 'keyVersion'.", doneToken);
        }
        else
        {
            return Error(response, 102, "The SQL Server stand-in does not run this statement: " + text, doneToken);
        }
        return true;
    }

    /// <summary>An error and the done token that ends the failed request; always false.</summary>
    public bool Error(TokenWriter response, int number, string message, byte doneToken = TokenWriter.DoneProc, string procedure = "")
    {
        response.Error(number, 16, message, ServerName, procedure);
        response.DoneToken(doneToken, TokenWriter.DoneError);
        return false;
    }
}

internal sealed record RpcParameter(string Name, bool IsOutput, object? Value);
