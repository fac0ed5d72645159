/*
 * Settings for sending email: SectionName names the configuration section, and the port, SSL flag
 * and provider carry defaults.
 */
namespace Elvilia.Infrastructure.Notifications;

public class EmailOptions
{
    public const string SectionName = "Email";

    public string Provider { get; set; } = "Smtp";
    public string ApiKey { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 587;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
    public bool UseSsl { get; set; } = true;
}
