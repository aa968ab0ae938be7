// Global namespace: AlarmWindow.axaml maps it as clr-namespace: with no name.

/// <summary>One row of the alarm window: what was quarantined, or why it was not.</summary>
public sealed record KilledEntry(string Title, string Detail);
