using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyneTix.Core.Send;

/// <summary>
/// The pure half of sending a report: the two endpoint URLs, the token-request form,
/// the sendMail JSON, size check, retry policy and the email subject.
/// </summary>
/// <remarks>
/// Kept free of HTTP, disk and clock so every branch is testable. Graph at a glance:
/// <list type="bullet">
/// <item>token: POST https://login.microsoftonline.com/{tenant}/oauth2/v2.0/token with
/// client_id, client_secret, scope=https://graph.microsoft.com/.default, grant_type=client_credentials</item>
/// <item>send: POST https://graph.microsoft.com/v1.0/users/{mailbox}/sendMail with
/// Authorization: Bearer {token} and a Graph message JSON body. 202 on success.</item>
/// </list>
/// </remarks>
public static class GraphMail
{
    /// <summary>
    /// Escaped so a tenant value holding '/', '?' or '#' stays one path segment and can't reshape
    /// the URL.
    /// </summary>
    public static Uri TokenEndpoint(string tenantId)
        => new($"https://login.microsoftonline.com/{Uri.EscapeDataString(tenantId)}/oauth2/v2.0/token");

    /// <summary>
    /// The mailbox is escaped too; an address's '@' becomes %40, which still names the same user in
    /// the path.
    /// </summary>
    public static Uri SendMailEndpoint(string senderMailbox)
        => new($"https://graph.microsoft.com/v1.0/users/{Uri.EscapeDataString(senderMailbox)}/sendMail");

    /// <summary>
    /// Client-credentials grant: the token acts as the app, not a signed-in user, and the .default
    /// scope takes whatever application permissions were granted beforehand.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> TokenForm(SendSettings settings) => new[]
    {
        new KeyValuePair<string, string>("client_id", settings.ClientId),
        new KeyValuePair<string, string>("client_secret", settings.ClientSecret),
        new KeyValuePair<string, string>("scope", "https://graph.microsoft.com/.default"),
        new KeyValuePair<string, string>("grant_type", "client_credentials"),
    };

    /// <summary>The access token from a token response body, or null when the body isn't one.</summary>
    public static string? ReadAccessToken(string tokenResponseJson)
    {
        try
        {
            // A body that is not JSON at all ends up in the catch and yields null rather than an
            // exception.
            using var doc = JsonDocument.Parse(tokenResponseJson);
            // Valid JSON without access_token also yields null. GetString throws if the property
            // is present but not a string, and that is not caught here.
            return doc.RootElement.TryGetProperty("access_token", out var t) ? t.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The sendMail request body for one recipient and one message. Content goes base64 per
    /// attachment; contentType is the MIME type of that attachment's bytes.
    /// </summary>
    public static string BuildSendMailJson(string recipient, string subject, string htmlBody,
                                           IEnumerable<MailAttachment> attachments)
    {
        // An empty attachment sequence still produces an empty "attachments" array, so the message
        // goes out with no files.
        var atts = new JsonArray();
        foreach (var a in attachments)
        {
            atts.Add(new JsonObject
            {
                ["@odata.type"] = "#microsoft.graph.fileAttachment",
                ["name"] = a.FileName,
                ["contentType"] = a.ContentType,
                ["contentBytes"] = Convert.ToBase64String(a.Content),
            });
        }

        // Exactly one recipient; the body is always sent as HTML.
        var root = new JsonObject
        {
            ["message"] = new JsonObject
            {
                ["subject"] = subject,
                ["body"] = new JsonObject { ["contentType"] = "HTML", ["content"] = htmlBody },
                ["toRecipients"] = new JsonArray(new JsonObject
                {
                    ["emailAddress"] = new JsonObject { ["address"] = recipient },
                }),
                ["attachments"] = atts,
            },
            // Don't keep a copy in the sending mailbox's Sent Items.
            ["saveToSentItems"] = false,
        };
        // Compact output; FitsInOneRequest measures this string's UTF-8 bytes, so size checks must
        // run on this exact result.
        return root.ToJsonString();
    }

    /// <summary>
    /// True when the serialised request fits in one request. Graph allows 4MB; the attachments
    /// arrive base64'd, which adds a third.
    /// </summary>
    public static bool FitsInOneRequest(string json)
        => Encoding.UTF8.GetByteCount(json) <= MaxRequestBytes;

    /// <summary>4MB is Graph's request limit; leave headroom for serialisation differences.</summary>
    public const int MaxRequestBytes = 3_800_000;

    public const int MaxSendAttempts = 3;

    /// <summary>
    /// How long to wait before retry <paramref name="attempt"/> (the first retry is attempt 1),
    /// or null when the status isn't worth retrying. Honours Retry-After when the server sent one.
    /// </summary>
    public static TimeSpan? RetryDelay(int status, TimeSpan? retryAfter, int attempt)
    {
        // attempt counts retries already planned, so with 3 the caller makes at most the first try
        // plus retries 1 and 2.
        if (attempt >= MaxSendAttempts)
        {
            return null;
        }
        // Only throttling (429) and unavailable (503) are retried; every other status, including
        // 5xx other than 503, fails at once.
        if (status != 429 && status != 503)
        {
            return null;
        }
        // Service-suggested wait, else a short ramp - the caller is waiting on a button.
        var wait = retryAfter ?? TimeSpan.FromSeconds(2 * attempt);
        // Never spin, never sleep for minutes behind "Sending...".
        if (wait < TimeSpan.Zero)
        {
            // A negative Retry-After is clamped to zero rather than returned as is.
            return TimeSpan.Zero;
        }
        // Capped at 15s. Without a Retry-After, attempt 1 waits 2s and attempt 2 waits 4s; a
        // Retry-After of 60s becomes 15s.
        return wait > TimeSpan.FromSeconds(15) ? TimeSpan.FromSeconds(15) : wait;
    }

    /// <summary>
    /// "PC Stability Checkup: &lt;PC&gt; - &lt;headline&gt;". Control characters are stripped
    /// (a subject can't carry newlines) and each part is trimmed to a maximum length.
    /// </summary>
    public static string Subject(string computerName, string headline)
    {
        // A blank headline drops the " - " separator entirely, leaving just "PC Stability Checkup:
        // <PC>".
        var hl = string.IsNullOrWhiteSpace(headline) ? "" : " - " + SingleLine(headline, 100);
        return "PC Stability Checkup: " + SingleLine(computerName, 64) + hl;
    }

    /// <summary>
    /// Throws on a null value; callers must pass strings.
    /// </summary>
    private static string SingleLine(string value, int max)
    {
        // Control characters are removed before trimming, so a name like "PC\r\n" comes out as
        // "PC".
        var clean = new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
        // A hard cut at max UTF-16 units, which can split a surrogate pair at the boundary.
        return clean.Length <= max ? clean : clean[..max];
    }
}
