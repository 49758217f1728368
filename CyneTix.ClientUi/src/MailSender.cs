/*
 * Sends a report by e-mail through the mail service in two HTTP steps. SendAsync first builds the
 * message JSON. It returns a failure before any network call if the settings are incomplete or the
 * JSON is too large for one request. It then posts a form to the token endpoint, reads an access
 * token from the reply, and posts the JSON with that bearer token, looping while
 * GraphMail.RetryDelay returns a wait. Network errors and client timeouts become failed
 * SendOutcome values instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyneTix.Core.Send;

/// <summary>
/// Sends the report as an e-mail through the mail service: an app-only token
/// is fetched first, then the message is posted, retrying while the service
/// asks to wait.
/// </summary>
internal sealed partial class MailSender
{
    /// <summary>
    /// One client is shared by every send; its 60-second timeout shows up as the
    /// TaskCanceledException caught as Timeout below.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

    private static readonly SendSettings Settings = LoadSettings();

    public static async Task<SendOutcome> SendAsync(
        string subject,
        string body,
        IReadOnlyList<MailAttachment> attachments,
        CancellationToken cancellationToken)
    {
        // Settings are read again on each call, and this local copy drives every check and request
        // that follows.
        var settings = LoadSettings();
        if (!settings.IsConfigured)
        {
            return SendOutcome.Fail(SendFailureKind.NotConfigured, null);
        }

        // The JSON is built once, outside the loop, so each retry resends the same body.
        var json = GraphMail.BuildSendMailJson(settings.Recipient, subject, body, attachments);
        if (!GraphMail.FitsInOneRequest(json))
        {
            return SendOutcome.Fail(SendFailureKind.TooLarge, null);
        }

        try
        {
            using var tokenResponse = await Http.PostAsync(
                SendConfig.Route(GraphMail.TokenEndpoint(settings.TenantId)),
                new FormUrlEncodedContent(GraphMail.TokenForm(settings)),
                cancellationToken);
            var tokenBody = await tokenResponse.Content.ReadAsStringAsync(cancellationToken);
            if (!tokenResponse.IsSuccessStatusCode)
            {
                return SendOutcome.FromTokenStatus((int)tokenResponse.StatusCode, Scrub(tokenBody));
            }

            // A success status whose body yields no token still fails, as Unexpected.
            var accessToken = GraphMail.ReadAccessToken(tokenBody);
            if (accessToken == null)
            {
                return SendOutcome.Fail(SendFailureKind.Unexpected, Bootstrap.Text(1940379908));
            }

            // No attempt cap here: the loop ends only when RetryDelay returns no delay for this
            // status and attempt number, or when an exception leaves it.
            for (var attempt = 1; ; attempt++)
            {
                // A new request is built on each attempt, because an HttpRequestMessage cannot be
                // sent twice.
                using var request = new HttpRequestMessage(HttpMethod.Post, SendConfig.Route(GraphMail.SendMailEndpoint(settings.SenderMailbox)))
                {
                    Content = new StringContent(json, Encoding.UTF8, Bootstrap.Text(1940379945)),
                };
                request.Headers.Authorization = new AuthenticationHeaderValue(Bootstrap.Text(1940379974), accessToken);

                using var response = await Http.SendAsync(request, cancellationToken);
                var status = (int)response.StatusCode;
                var delay = GraphMail.RetryDelay(status, response.Headers.RetryAfter?.Delta, attempt);
                if (delay.HasValue)
                {
                    await Task.Delay(delay.Value, cancellationToken);
                    continue;
                }

                // Status 202 skips reading the body; any other status passes its body into the
                // outcome.
                var responseBody = status == 202
                    ? null
                    : await response.Content.ReadAsStringAsync(cancellationToken);
                return SendOutcome.FromSendMailStatus(status, Scrub(responseBody));
            }
        }
        catch (HttpRequestException ex)
        {
            return SendOutcome.Fail(SendFailureKind.NoNetwork, ex.Message);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation the caller did not ask for counts as a timeout; a cancellation
            // the caller requested propagates.
            return SendOutcome.Fail(SendFailureKind.Timeout, null);
        }
    }
}
