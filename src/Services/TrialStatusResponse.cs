/*
 * Trial status reply with a success flag, status text, optional trial start and expiry, and the
 * server's UTC time.
 */
namespace ESP32_Controller.Services;

public sealed class TrialStatusResponse
{
    public bool Success { get; set; }
    public string ProductCode { get; set; } = "A-HAP";
    public string Status { get; set; } = string.Empty;
    public DateTime? TrialStartedAtUtc { get; set; }
    public DateTime? TrialExpiresAtUtc { get; set; }
    public DateTime ServerTimeUtc { get; set; }
    public string Message { get; set; } = string.Empty;
}
