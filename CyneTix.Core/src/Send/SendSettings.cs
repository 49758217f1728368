namespace CyneTix.Core.Send;

/// <summary>
/// Everything the mailer needs. No secret is ever baked in — the caller supplies
/// it at runtime.
/// </summary>
public sealed record SendSettings(
    string TenantId,
    string ClientId,
    string ClientSecret,
    string SenderMailbox,
    string Recipient)
{
    /// <summary>True when every field required to send a real message is present.</summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(TenantId)
        && !string.IsNullOrWhiteSpace(ClientId)
        && !string.IsNullOrWhiteSpace(ClientSecret)
        && !string.IsNullOrWhiteSpace(SenderMailbox)
        && !string.IsNullOrWhiteSpace(Recipient);
}
