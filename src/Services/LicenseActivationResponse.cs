/*
 * Activation outcome: a success flag, a message and the associated activation email.
 */
namespace ESP32_Controller.Services;

public sealed class LicenseActivationResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string ActivationEmail { get; set; } = string.Empty;
}
