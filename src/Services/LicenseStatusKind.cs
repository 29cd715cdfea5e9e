/*
 * Licence states reported by the status check; Activated outranks any trial state.
 */
namespace ESP32_Controller.Services;

public enum LicenseStatusKind
{
    TrialNotStarted,
    TrialActive,
    TrialExpired,
    Activated
}
