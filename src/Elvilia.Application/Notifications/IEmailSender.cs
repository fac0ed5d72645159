/*
 * Declares one asynchronous call that sends a subject and body to a single recipient address.
 */
namespace Elvilia.Application.Notifications;

/// <summary>Envía correo electrónico.</summary>
public interface IEmailSender
{
    Task SendAsync(string toEmail, string subject, string body, CancellationToken ct = default);
}
