/*
 * The one stored licence record, which the licence service reads again on every status check.
 * IsActivated outranks the trial dates. With no TrialStartedAtUtc the trial counts as not started
 * even when an expiry is stored; otherwise TrialExpiresAtUtc decides whether it is active or
 * expired. A refused server call leaves the record unactivated and unstarted.
 */
namespace ESP32_Controller.Models;

public class LicenseState
{
    public int LicenseStateId { get; set; }
    public string InstallationId { get; set; } = string.Empty;
    public DateTime? TrialStartedAtUtc { get; set; }
    public DateTime? TrialExpiresAtUtc { get; set; }
    public bool IsActivated { get; set; }
    public DateTime? ActivatedAtUtc { get; set; }
    public string LicenseKeyHash { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineFingerprintHash { get; set; } = string.Empty;
    public string ActivationEmail { get; set; } = string.Empty;
    public DateTime? LastValidationAtUtc { get; set; }
    public string LastValidationStatus { get; set; } = "NotValidated";
    public string LastValidationMessage { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
}
