/*
 * Two-step reset contract: mail a link built on baseUrl, then use its token once to set a new
 * password.
 */
namespace ESP32_Controller.Services;

public interface IPasswordResetService
{
    Task<(bool Success, string Message)> SendResetEmailAsync(string email, string baseUrl);

    Task<(bool Success, string Message)> ResetPasswordAsync(string token, string newPassword);
}
