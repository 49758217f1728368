using System.Configuration;

/// <summary>
/// The mail settings from the program's configuration file (appSettings). Each is empty until
/// set there, so an unset copy can't send; no secret is written into the code.
/// </summary>
internal static class SendConfig
{
    public static string TenantId() => Setting("TenantId");

    public static string ClientId() => Setting("ClientId");

    public static string ClientSecret() => Setting("ClientSecret");

    public static string SenderMailbox() => Setting("SenderMailbox");

    public static string Recipient() => Setting("Recipient");

    /// <summary>
    /// The endpoint as given, or with its path moved onto GraphBaseAddress when that is set, so
    /// both the sign-in and the sendMail requests can go to another server.
    /// </summary>
    public static Uri Route(Uri endpoint)
    {
        var baseAddress = Setting("GraphBaseAddress");
        return baseAddress.Length == 0 ? endpoint : new Uri(new Uri(baseAddress), endpoint.PathAndQuery);
    }

    // Opened afresh on each read, so a send always sees the file as it is now.
    private static string Setting(string name) =>
        ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[name]?.Value.Trim() ?? "";
}
