namespace JalroLia.Core.Licensing;

/// <summary>
/// What a license key unlocks. All of it travels inside the signed key and is read by the
/// installed app.
/// </summary>
public sealed record License(
    string Email,
    LicensePlan Plan,
    DateTime Issued,
    DateTime Expires,
    string Order,
    int Years = 1)
{
    /// <summary>
    /// Compares whole days, so the key still works through its whole expiry day.
    /// </summary>
    public bool IsExpired(DateTime now) => now.Date > Expires.Date;
    /// <summary>
    /// Never negative. For example, expiry 2 days ago gives 0, and expiry tomorrow gives 1.
    /// </summary>
    public int DaysLeft(DateTime now) => Math.Max(0, (Expires.Date - now.Date).Days);
    public string PlanName => Plan switch
    {
        LicensePlan.Annual => Years > 1 ? $"{Years}-year" : "Annual",
        LicensePlan.Trial => "Free trial",
        _ => "Monthly",
    };
}
