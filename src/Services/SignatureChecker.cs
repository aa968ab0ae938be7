/*
 * Classifies an executable's signature into a SignatureState and can hash a file with SHA-256.
 * Check caches one result per path and combines three tests: the WinTrust helper's trust result,
 * the signer name taken from the certificate's CN, and a match against the built-in certificate
 * thumbprint. The order of these tests sets precedence: the own certificate comes first, an
 * untrusted file is Unsigned, a publisher name containing "Microsoft" comes next, and anything
 * else is Signed. SignatureInfo turns the state into the label and trust flags that RiskEngine
 * reads.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TalsaVio.Services;

public enum SignatureState { Unknown, Missing, Unsigned, Signed, SignedByMicrosoft, SignedByTelviren }

public sealed record SignatureInfo(SignatureState State, string? Publisher)
{
    public string Label => State switch
    {
        SignatureState.SignedByTelviren => "BİZDƏN",
        SignatureState.SignedByMicrosoft => "Microsoft",
        SignatureState.Signed => Publisher ?? "İmzalı",
        SignatureState.Unsigned => "İMZASIZ",
        SignatureState.Missing => "Fayl yoxdur",
        _ => "?",
    };

    /// <summary>
    /// Signed counts as trusted whatever the publisher is.
    /// </summary>
    public bool IsTrusted => State is SignatureState.SignedByTelviren or SignatureState.SignedByMicrosoft or SignatureState.Signed;
    public bool IsOurs => State == SignatureState.SignedByTelviren;
}

/// <summary>
/// Tərəfimizin imzasını tanıyan və proqramın həqiqiliyini (SHA-256) hesablayan xidmət.
/// </summary>
public static class SignatureChecker
{
    private const string TelvirenThumbprint = "21874BCDC82C01DA6B124E53C85A02F6C2815D36";

    /// <summary>
    /// Keys are case-insensitive and results never expire. A path first seen as Missing keeps that
    /// result until the process restarts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SignatureInfo> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static SignatureInfo Check(string? exePath)
    {
        // A blank path returns Unknown and is not cached.
        if (string.IsNullOrWhiteSpace(exePath)) return new SignatureInfo(SignatureState.Unknown, null);
        return Cache.GetOrAdd(exePath, path =>
        {
            if (!File.Exists(path)) return new SignatureInfo(SignatureState.Missing, null);

            var trusted = WinTrust.IsTrusted(path);
            var publisher = ReadPublisher(path);

            // Checked before the trust result, because IsSignedByTelviren runs its own status
            // check that also accepts one non-zero code. A file can therefore be SignedByTelviren
            // even when IsTrusted is false.
            if (IsSignedByTelviren(path))
                return new SignatureInfo(SignatureState.SignedByTelviren, publisher);
            if (!trusted)
                return new SignatureInfo(SignatureState.Unsigned, publisher);
            // A trusted file with no readable embedded certificate that sits under the Windows
            // folder is credited to Microsoft.
            if (publisher is null && IsSystemPath(path)) publisher = "Microsoft Windows";
            // Any publisher name containing "Microsoft", in any case, counts as Microsoft.
            return new SignatureInfo(publisher?.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) == true
                ? SignatureState.SignedByMicrosoft : SignatureState.Signed, publisher);
        });
    }

    public static string? Sha256(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(path);
            // Returns 64 lowercase hex characters; any read error returns null.
            return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
        }
        catch { return null; }
    }

    private static bool IsSignedByTelviren(string path)
    {
        try
        {
            // Throws for a file without an embedded signature, and the catch then returns false.
            var cert = X509Certificate.CreateFromSignedFile(path);
            using var cert2 = new X509Certificate2(cert);
            // The certificate must match the thumbprint first; only then is the embedded signature
            // status checked.
            if (!string.Equals(cert2.Thumbprint, TelvirenThumbprint, StringComparison.OrdinalIgnoreCase)) return false;
            var status = WinTrust.VerifyEmbeddedStatus(path);
            // Status zero or the one listed code is accepted.
            return status == 0 || status == unchecked((int)0x800B0109);
        }
        catch { return false; }
    }

    private static string? ReadPublisher(string path)
    {
        try
        {
            var cert = X509Certificate.CreateFromSignedFile(path);
            using var cert2 = new X509Certificate2(cert);
            // The publisher is the subject's CN when present.
            return ReadName(cert2.Subject);
        }
        catch { return null; }
    }

    private static bool IsSystemPath(string path)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // A plain prefix comparison against the Windows folder path.
        return !string.IsNullOrEmpty(windows) && path.StartsWith(windows, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>CN= dəyərini çıxarır; tapılmasa bütün subject qaytarılır.</summary>
    private static string? ReadName(string subject)
    {
        // Example: "CN=Example Tools, O=Example, C=US" gives "Example Tools", and surrounding
        // quotes are trimmed.
        foreach (var part in subject.Split(','))
        {
            var p = part.Trim();
            if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) return p[3..].Trim('"');
        }
        // With no CN part, the whole subject is returned.
        return subject;
    }
}
