/*
 * Validates a client certificate against an explicit list of CA certificates instead of the
 * machine trust store. ValidateCliCert builds an X.509 chain with only the configured CAs as roots
 * and can check revocation online. It then confirms that the chain's top element is one of those
 * CAs by comparing SHA-256 hashes of the whole certificate. Results come back as a
 * CliCertValidationResult: a failure carries error text, and a success carries the matched CA and
 * its hex SHA-256 thumbprint.
 */
using System.Security.Cryptography.X509Certificates;

namespace CdbIngestService.Security.Certs;
public class TrustedCaInfo
{
    public required X509Certificate2 Ca { get; set; }
    public required string CaThumbprintSha256 { get; set; }
}

public static class CertsHelper
{

    public static CliCertValidationResult ValidateCliCert(X509Certificate2? cliCert, IReadOnlyCollection<X509Certificate2> trustedCaCertificates,
        bool checkRevocation)
    {
        if (cliCert is null)
        {
            return new CliCertValidationResult
            {
                IsValid = false,
                Error = "Client certificate is missing."
            };
        }

        // An empty list is rejected up front because a custom trust store with no roots cannot
        // anchor any chain.
        if (trustedCaCertificates.Count == 0)
        {
            return new CliCertValidationResult
            {
                IsValid = false,
                Error = "No trusted CA certificates are configured."
            };
        }
        using var chain = new X509Chain();

        // CustomRootTrust makes Build accept only roots found in CustomTrustStore and ignore the
        // system root store.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        foreach (var ca in trustedCaCertificates)
        {
            chain.ChainPolicy.CustomTrustStore.Add(ca);
        }

        chain.ChainPolicy.RevocationMode = checkRevocation
            ? X509RevocationMode.Online
            : X509RevocationMode.NoCheck;

        // NoFlag tolerates no chain error. An expired certificate fails Build, and so does one
        // whose revocation status cannot be determined when revocation checking is on.
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

        var chainOk = chain.Build(cliCert);

        if (!chainOk)
        {
            // Each status becomes "Status: information", for example a NotTimeValid entry for an
            // expired certificate, and all are joined with "; " into one error string.
            var joined = string.Join("; ",
                chain.ChainStatus.Select(x => $"{x.Status}: {x.StatusInformation}".Trim()));

            return new CliCertValidationResult
            {
                IsValid = false,
                Error = joined
            };
        }

        if (chain.ChainElements.Count == 0)
        {
            return new CliCertValidationResult
            {
                IsValid = false,
                Error = "Certificate chain was built successfully, but no chain elements were returned."
            };
        }
        // The last chain element is the root the chain ended at. A successful Build does not say
        // which configured CA that is, so it is looked up in the list.
        var trustAnchorFromBuiltChain = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;

        var matchedTrustedCa = trustedCaCertificates
            .FirstOrDefault(x => AreSameCertificate(x, trustAnchorFromBuiltChain));

        if (matchedTrustedCa is null)
        {
            return new CliCertValidationResult
            {
                IsValid = false,
                Error = "Certificate chain was valid, but matching trusted CA was not found in configured CA list."
            };
        }

        return new CliCertValidationResult
        {
            IsValid = true,
            MatchedTrustedCa = matchedTrustedCa,
            MatchedTrustedCaThumbprintSha256 = GetCertificateThumbprintSha256(matchedTrustedCa),
        };
    }

    /// <summary>
    /// Hashes the full encoded certificate, so two certificates with the same subject and key but
    /// different encodings do not match.
    /// </summary>
    private static bool AreSameCertificate(X509Certificate2 a, X509Certificate2 b)
    {
        var aHash = a.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var bHash = b.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256);

        return aHash.SequenceEqual(bHash);
    }

    /// <summary>
    /// Produces uppercase hex with no separators, 64 characters for a SHA-256 hash.
    /// </summary>
    public static string GetCertificateThumbprintSha256(X509Certificate2 certificate)
        => Convert.ToHexString(certificate.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256));

}

/// <summary>
/// On success IsValid is true, both MatchedTrustedCa properties are set and Error is null. On
/// failure only IsValid=false and Error are set.
/// </summary>
public sealed class CliCertValidationResult
{
    public bool IsValid { get; init; }
    public X509Certificate2? MatchedTrustedCa { get; init; }
    public string? MatchedTrustedCaThumbprintSha256 { get; init; }
    public string? Error { get; init; }
}
