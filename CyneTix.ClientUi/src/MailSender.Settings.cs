using System.Text.RegularExpressions;
using CyneTix.Core.Send;

internal sealed partial class MailSender
{
    // A bearer token as the sign-in service issues them: three base64url parts.
    private static readonly Regex Token = new(@"eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*");

    /// <summary>The mail settings as the configuration file holds them now.</summary>
    private static SendSettings LoadSettings() => new(
        SendConfig.TenantId(),
        SendConfig.ClientId(),
        SendConfig.ClientSecret(),
        SendConfig.SenderMailbox(),
        SendConfig.Recipient());

    /// <summary>A service reply with the client secret and any token taken out, or null for none.</summary>
    private static string? Scrub(string? reply)
    {
        if (string.IsNullOrEmpty(reply))
        {
            return reply;
        }

        var secret = SendConfig.ClientSecret();
        var scrubbed = secret.Length == 0 ? reply : reply.Replace(secret, "[secret]");
        return Token.Replace(scrubbed, "[token]");
    }
}
