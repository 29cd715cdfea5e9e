/*
 * Licence contract. The tests expect refusals and missing configuration to surface as exceptions,
 * and expect status to be worked out again from the stored row on every call.
 */
namespace ESP32_Controller.Services;

public interface ILicenseService
{
    Task<LicenseStatusResult> GetStatusAsync();

    Task<LicenseStatusResult> ActivateOnlineAsync(string licenseKey);

    Task<LicenseStatusResult> ReleaseLicenseOnlineAsync(string licenseKey);

    Task<bool> IsLicensedOrTrialActiveAsync();

    Task StartTrialIfNeededAsync();
}
