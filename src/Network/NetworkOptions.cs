namespace JalroLia.Core.Network;

/// <summary>
/// The saved network settings, carried inside each install request: how downloads reach the
/// internet, and how often a failed download is tried again.
/// </summary>
public sealed class NetworkOptions
{
    public ProxyMode ProxyMode { get; set; }
    /// <summary>The manual proxy's address, for example "proxy.example.com:8080".</summary>
    public string ProxyAddress { get; set; } = "";
    public string ProxyUserName { get; set; } = "";
    /// <summary>
    /// The proxy password, encrypted with <see cref="Dpapi"/> for the current Windows user.
    /// </summary>
    public string ProxyPasswordProtected { get; set; } = "";
    public int DownloadRetries { get; set; }

    /// <summary>Keeps the proxy password encrypted for the current Windows user.</summary>
    public void SetProxyPassword(string password) => ProxyPasswordProtected = Dpapi.Protect(password);

    /// <summary>
    /// Points a Windows Update session at the manual proxy; in Automatic mode the session keeps
    /// the system's settings.
    /// </summary>
    public void ApplyTo(dynamic session)
    {
        if (ProxyMode != ProxyMode.Manual)
            return;

        dynamic proxy = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.WebProxy")
            ?? throw new InvalidOperationException("Windows Update Agent is not available on this PC."))!;
        proxy.Address = ProxyAddress;
        if (ProxyUserName.Length > 0)
        {
            proxy.UserName = ProxyUserName;
            proxy.SetPassword(Dpapi.Unprotect(ProxyPasswordProtected));
        }
        session.WebProxy = proxy;
    }
}
