/*
 * Describes an installation's license state as an enum plus text and message, optional trial
 * start, expiry and remaining days, and an activation flag.
 */
namespace ESP32_Controller.Services;

public sealed class LicenseStatusResult
{
    public LicenseStatusKind Status { get; set; }
    public string StatusText { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    public DateTime? TrialStartedAtUtc { get; set; }
    public DateTime? TrialExpiresAtUtc { get; set; }
    public int? TrialDaysRemaining { get; set; }

    public string InstallationId { get; set; } = string.Empty;
    public bool IsActivated { get; set; }
}
