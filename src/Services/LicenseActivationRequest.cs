/*
 * Carries the license key, installation id and machine fingerprint hash for activation, with a
 * default product code.
 */
namespace ESP32_Controller.Services;

public sealed class LicenseActivationRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string InstallationId { get; set; } = string.Empty;
    public string MachineFingerprintHash { get; set; } = string.Empty;
    public string ProductCode { get; set; } = "A-HAP";
}
