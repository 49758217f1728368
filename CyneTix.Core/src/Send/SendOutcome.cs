namespace CyneTix.Core.Send;

/// <summary>What a send attempt amounted to, for the sentence on the success screen.</summary>
public sealed record SendOutcome(bool Sent, SendFailureKind Failure, string Message, string? Detail = null)
{
    /// <summary>
    /// Keep this text in line with the None case of MessageFor; the two are separate literals.
    /// </summary>
    public static SendOutcome Success() => new(true, SendFailureKind.None, "Sent. Brightfield IT has your report.");

    /// <summary>
    /// Map the access-token endpoint's HTTP status. 400/401/403 mean this copy isn't allowed to
    /// send (wrong secret, consent revoked). Server errors and anything else are reported as
    /// different failures.
    /// </summary>
    public static SendOutcome FromTokenStatus(int status, string detail)
    {
        // Auth failures keep the raw detail only, and the fixed user message comes from
        // MessageFor. Other statuses add the HTTP code to the detail. 5xx counts as Transport;
        // anything else, including 429, counts as GraphRejected.
        return status is 400 or 401 or 403
            ? Fail(SendFailureKind.AuthRejected, detail)
            : Fail(status >= 500 ? SendFailureKind.Transport : SendFailureKind.GraphRejected,
                   $"Sign-in service returned HTTP {status}. {detail}".Trim());
    }

    /// <summary>
    /// Map a sendMail endpoint status. 202 is the only success Graph documents.
    /// 401/403 = the token isn't permitted to send as this mailbox (consent/permission fault),
    /// 413 = the message is too large, anything else is not retried here.
    /// </summary>
    public static SendOutcome FromSendMailStatus(int status, string detail) => status switch
    {
        202 => Success(),
        401 or 403 => Fail(SendFailureKind.AuthRejected, detail),
        413 => Fail(SendFailureKind.TooLarge, detail),
        _ => Fail(SendFailureKind.GraphRejected, $"Microsoft 365 returned HTTP {status}. {detail}".Trim()),
    };

    /// <summary>
    /// The customer-facing Message always comes from the kind; detail is kept separately for
    /// diagnostics.
    /// </summary>
    public static SendOutcome Fail(SendFailureKind kind, string? detail = null) => new(false, kind, MessageFor(kind), detail);

    /// <summary>
    /// Every failure text but AuthRejected tells the user the report was saved. Kinds with no case
    /// of their own fall through to the generic text.
    /// </summary>
    public static string MessageFor(SendFailureKind kind) => kind switch
    {
        SendFailureKind.None => "Sent. Brightfield IT has your report.",
        SendFailureKind.NotConfigured => "This copy of the tool can't send email. Your report was saved - please email it to Brightfield IT.",
        SendFailureKind.NoNetwork => "Couldn't reach the internet. Your report was saved - connect and try again, or email it to Brightfield IT.",
        SendFailureKind.AuthRejected => "Couldn't send - this copy of the tool is out of date. Please get the latest version from Brightfield IT. Your report was saved.",
        SendFailureKind.TooLarge => "The report is too large to send automatically. Your report was saved - please email it to Brightfield IT.",
        SendFailureKind.Timeout => "Sending took too long. Your report was saved - try again, or email it to Brightfield IT.",
        _ => "Couldn't send the report. Your report was saved - please email it to Brightfield IT.",
    };
}
