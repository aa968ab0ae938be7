using TalsaVio.Services;

namespace TalsaVio.Models;

/// <summary>A new autostart entry that the watcher reports, with its signature and score.</summary>
public sealed record AutostartFinding(PersistenceItem Item, SignatureInfo Signature, int Risk, DateTime When)
{
    public string Reason => RiskEngine.Explain(Item, Signature);
    public string RiskLabel => RiskEngine.Label(Risk);
    public bool IsSuspicious => RiskEngine.IsSuspicious(Risk);
}
