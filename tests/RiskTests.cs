/*
 * Tests RiskEngine's scores, labels and explanations, and SignatureChecker's file states and hash.
 * Item builds an entry that counts as user-writable by putting its path in the temp folder, or as
 * not user-writable with a /usr/bin path.
 */
using TalsaVio.Models;
using TalsaVio.Services;

namespace TalsaVio.Tests;

public class RiskTests
{
    private static PersistenceItem Item(PersistenceKind kind, bool userWritable) =>
        new(kind, "x", "loc", "cmd", userWritable ? Path.Combine(Path.GetTempPath(), "x.exe") : "/usr/bin/x");

    /// <summary>
    /// Expected scores: a print monitor in the SignedByTelviren state scores 0 in spite of a
    /// user-writable path. An unsigned user-writable Run value scores 4. Signing takes off 3 with a
    /// floor of 0, so 2 gives 0 and 4 gives 1. A missing print-monitor file scores 3.
    /// </summary>
    [Theory]
    [InlineData(PersistenceKind.PrintMonitor, true, SignatureState.SignedByTelviren, 0)] // ours first
    [InlineData(PersistenceKind.RunKey, true, SignatureState.Unsigned, 4)]
    [InlineData(PersistenceKind.RunKey, true, SignatureState.Signed, 0)]                 // 2 - 3, clamped
    [InlineData(PersistenceKind.LsaPackage, true, SignatureState.SignedByMicrosoft, 1)]  // 4 - 3
    [InlineData(PersistenceKind.PrintMonitor, false, SignatureState.Missing, 3)]
    public void Score_applies_the_rules_in_order(PersistenceKind kind, bool userWritable, SignatureState state, int expected) =>
        Assert.Equal(expected, RiskEngine.Score(Item(kind, userWritable), new SignatureInfo(state, "P")));

    [Fact]
    public void Label_bands_and_Explain_text()
    {
        // Scores 2, 3, 4 and 9 map to these labels, and the suspicious threshold lies between 2
        // and 3.
        Assert.Equal(new[] { "normal", "ORTA", "YÜKSƏK", "YÜKSƏK" }, new[] { 2, 3, 4, 9 }.Select(RiskEngine.Label));
        Assert.False(RiskEngine.IsSuspicious(2));
        Assert.True(RiskEngine.IsSuspicious(3));

        // Reasons are joined with " · " and the signature text comes last. With no reason at all,
        // a fixed phrase is used.
        Assert.Equal("istifadəçi qovluğundan işləyir · imzasız",
            RiskEngine.Explain(Item(PersistenceKind.RunKey, true), new SignatureInfo(SignatureState.Unsigned, null)));
        Assert.Equal("WMI abunəsi (nadir üsul) · imzalı: Acme",
            RiskEngine.Explain(Item(PersistenceKind.WmiSubscription, false), new SignatureInfo(SignatureState.Signed, "Acme")));
        Assert.Equal("xüsusi risk əlaməti yoxdur",
            RiskEngine.Explain(Item(PersistenceKind.RunKey, false), new SignatureInfo(SignatureState.Unknown, null)));
        Assert.StartsWith("BİZDƏN", RiskEngine.Explain(Item(PersistenceKind.RunKey, true), new SignatureInfo(SignatureState.SignedByTelviren, null)));
    }

    [Fact]
    public void SignatureChecker_tells_unknown_missing_and_unsigned_and_hashes()
    {
        var dir = Directory.CreateTempSubdirectory("talsavio-").FullName;
        var file = Path.Combine(dir, "app.exe");
        File.WriteAllText(file, "abc");
        // An empty path gives Unknown, and a path to no file gives Missing.
        Assert.Equal(SignatureState.Unknown, SignatureChecker.Check("").State);
        Assert.Equal(SignatureState.Missing, SignatureChecker.Check(Path.Combine(dir, "absent.exe")).State);
        // Off Windows no signature can be verified, so a present file is unsigned.
        Assert.Equal(SignatureState.Unsigned, SignatureChecker.Check(file).State);
        // This is the lowercase hex SHA-256 of the three bytes abc written above.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", SignatureChecker.Sha256(file));
    }
}
