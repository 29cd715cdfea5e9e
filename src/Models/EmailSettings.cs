/*
 * Outgoing mail configuration, saved from the email settings page. The test mail goes through the
 * stored SMTP host and port to NotificationEmail, and the tests use EncryptionMode "None" against
 * a plain local SMTP server.
 */
namespace ESP32_Controller.Models;

public class EmailSettings
{
    public int EmailSettingsId { get; set; }
    public string SmtpHost { get; set; } = string.Empty;
    public int SmtpPort { get; set; }
    public string EncryptionMode { get; set; } = string.Empty;
    public string AuthMode { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public string SenderEmail { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public string NotificationEmail { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
}
