/*
 * Sends one plain-text email by posting a JSON request to SendGrid's v3 mail-send endpoint through
 * the injected HttpClient. The sender address and API key come from EmailOptions, read once at
 * construction. A non-success status makes SendAsync throw, so the log entry follows only an
 * accepted request.
 */
using System.Net.Http.Json;
using Elvilia.Application.Notifications;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Elvilia.Infrastructure.Notifications;

public class SendGridEmailSender : IEmailSender
{
    private readonly HttpClient _httpClient;
    private readonly EmailOptions _options;
    private readonly ILogger<SendGridEmailSender> _logger;

    public SendGridEmailSender(HttpClient httpClient, IOptions<EmailOptions> options, ILogger<SendGridEmailSender> logger)
    {
        _httpClient = httpClient;
        _options = options.Value;
        _logger = logger;
    }

    public async Task SendAsync(string toEmail, string subject, string body, CancellationToken ct = default)
    {
        // The payload has a single personalization with one recipient, so each call sends exactly
        // one message.
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.sendgrid.com/v3/mail/send")
        {
            Content = JsonContent.Create(new
            {
                personalizations = new[] { new { to = new[] { new { email = toEmail } } } },
                from = new { email = _options.From },
                subject,
                content = new[] { new { type = "text/plain", value = body } }
            })
        };
        request.Headers.Authorization = new("Bearer", _options.ApiKey);

        using var response = await _httpClient.SendAsync(request, ct);
        // The using on the response releases it whether or not this check throws.
        response.EnsureSuccessStatusCode();
        _logger.LogInformation("Correo enviado a {Email} por SendGrid", toEmail);
    }
}
