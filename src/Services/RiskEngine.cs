/*
 * Turns an item's location, kind and signature state into an integer score, maps the score to a
 * label using threshold 3, and lists the signals as text.
 */
using TalsaVio.Models;

namespace TalsaVio.Services;

/// <summary>
/// Risk skoru — 0 = təhlükəsiz, yüksək = çox şübhəli.
/// </summary>
public static class RiskEngine
{
    public const int SuspiciousThreshold = 3;

    public static int Score(PersistenceItem item, SignatureInfo signature)
    {
        // An item signed with the product's own certificate scores 0 whatever else is true.
        if (signature.IsOurs) return 0;

        // Example: an unsigned file in a user-writable folder scores 2+2 = 4, labelled high. A
        // signed print monitor scores 2-3 = -1, which is clamped to 0.
        int s = 0;
        if (item.RunsFromUserWritableArea) s += 2;
        if (signature.State == SignatureState.Unsigned) s += 2;
        // Unknown state, from a blank path, adds nothing.
        if (signature.State == SignatureState.Missing) s += 1;
        if (item.Kind is PersistenceKind.PrintMonitor or PersistenceKind.LsaPackage) s += 2;
        if (signature.IsTrusted) s -= 3;
        return Math.Max(0, s);
    }

    public static bool IsSuspicious(int score) => score >= SuspiciousThreshold;

    /// <summary>
    /// Ranges: 4 or more is high, exactly 3 is medium, and 0 to 2 is normal.
    /// </summary>
    public static string Label(int score) => score switch
    {
        >= 4 => "YÜKSƏK",
        >= SuspiciousThreshold => "ORTA",
        _ => "normal",
    };

    /// <summary>
    /// Its signals are not the same as Score's. It names WMI and IFEO kinds, which add no points,
    /// and leaves out print monitor and LSA kinds, which do.
    /// </summary>
    public static string Explain(PersistenceItem item, SignatureInfo signature)
    {
        if (signature.IsOurs) return "BİZDƏN — Telviren imzası ilə imzalanıb";
        var parts = new List<string>();
        if (item.RunsFromUserWritableArea) parts.Add("istifadəçi qovluğundan işləyir");
        if (signature.State == SignatureState.Unsigned) parts.Add("imzasız");
        if (signature.State == SignatureState.Missing) parts.Add("fayl tapılmır");
        if (item.Kind == PersistenceKind.WmiSubscription) parts.Add("WMI abunəsi (nadir üsul)");
        if (item.Kind == PersistenceKind.ImageFileExecutionOptions) parts.Add("IFEO debugger (nadir üsul)");
        if (signature.IsTrusted) parts.Add("imzalı: " + signature.Publisher);
        return parts.Count == 0 ? "xüsusi risk əlaməti yoxdur" : string.Join(" · ", parts);
    }
}
