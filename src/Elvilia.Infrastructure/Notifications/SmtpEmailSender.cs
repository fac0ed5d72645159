/*
 * Sends a plain-text email over SMTP with System.Net.Mail, building a new SmtpClient on each call
 * from the host, port, SSL flag and optional credentials in EmailOptions. Failures propagate from
 * SendMailAsync, so the log line only follows a completed send.
 */
using System.Net;
using System.Net.Mail;
using Elvilia.Application.Notifications;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Elvilia.Infrastructure.Notifications;

public class SmtpEmailSender : IEmailSender
{
    private readonly EmailOptions _options;
    private readonly ILogger<SmtpEmailSender> _logger;

    public SmtpEmailSender(IOptions<EmailOptions> options, ILogger<SmtpEmailSender> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    public async Task SendAsync(string toEmail, string subject, string body, CancellationToken ct = default)
    {
        using var client = new SmtpClient(_options.Host, _options.Port) { EnableSsl = _options.UseSsl };
        // Credentials are attached only when a non-blank username is configured; otherwise no
        // credentials are set on the client.
        if (!string.IsNullOrWhiteSpace(_options.Username))
        {
            client.Credentials = new NetworkCredential(_options.Username, _options.Password);
        }

        using var message = new MailMessage(_options.From, toEmail, subject, body);
        await client.SendMailAsync(message, ct);
        _logger.LogInformation("Correo enviado a {Email}", toEmail);
    }
}
