/*
 * Runs a background loop that, every five seconds, recomputes each board's online flag from its
 * last-seen time, copies that flag onto the board's role as an "Online" or "Offline" status, and
 * emails an alert when a board changes state. Each pass opens its own DI scope for the database
 * context and email service. It loads all boards, all roles and the first email-settings row, and
 * saves once at the end if anything changed.
 */
using ESP32_Controller.Data;
using ESP32_Controller.Models;
using Microsoft.EntityFrameworkCore;

namespace ESP32_Controller.Services;

public class BoardStatusWorker : BackgroundService
{
    /// <summary>
    /// With the 15-second threshold, a silent board is flagged offline roughly 15 to 20 seconds
    /// after its last contact.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan OfflineThreshold = TimeSpan.FromSeconds(15);
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<BoardStatusWorker> _logger;

    public BoardStatusWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<BoardStatusWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("BoardStatusWorker started.");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckBoardStatusesAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while checking board statuses.");
            }

            await Task.Delay(CheckInterval, stoppingToken);
        }

        _logger.LogInformation("BoardStatusWorker stopped.");
    }

    private async Task CheckBoardStatusesAsync(CancellationToken cancellationToken)
    {
        // The worker lives as long as the host, so scoped services such as the database context
        // come from a fresh scope each pass and are disposed with it.
        using var scope = _scopeFactory.CreateScope();

        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var emailService = scope.ServiceProvider.GetRequiredService<IEmailService>();

        var now = DateTime.Now;

        var boards = await db.BoardDevices.ToListAsync(cancellationToken);
        var roles = await db.Roles.ToListAsync(cancellationToken);
        var emailSettings = await db.EmailSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken);

        // With no settings row, the address is empty and sending is disabled, so no alert can go
        // out.
        var notificationEmail = emailSettings?.NotificationEmail?.Trim() ?? string.Empty;
        var emailSendingEnabled = emailSettings?.IsEnabled ?? false;

        var changed = false;

        foreach (var board in boards)
        {
            var oldStatus = board.IsOnline;
            // The threshold is inclusive: with LastSeen at 10:00:00, a pass at 10:00:15 keeps the
            // board online and a pass at 10:00:16 marks it offline.
            var newStatus = (now - board.LastSeen) <= OfflineThreshold;

            if (oldStatus != newStatus)
            {
                board.IsOnline = newStatus;
                changed = true;

                _logger.LogInformation(
                    "Board {BoardId} for Role {RoleId} changed from {OldStatus} to {NewStatus}. LastSeen={LastSeen}, Now={Now}",
                    board.BoardId,
                    board.RoleId,
                    oldStatus ? "Online" : "Offline",
                    newStatus ? "Online" : "Offline",
                    board.LastSeen,
                    now);
            }

            // A board whose RoleId matches no role still gets its own flag updated but skips role
            // status and alerts. If several boards share a role, the last one in the list sets
            // that role's status.
            var role = roles.FirstOrDefault(r => r.RoleId == board.RoleId);
            if (role is null)
                continue;

            var newRoleStatus = newStatus ? "Online" : "Offline";

            // This check runs even when the board flag did not flip, so a role whose text drifted
            // from its board is corrected on the next pass.
            if (!string.Equals(role.Status, newRoleStatus, StringComparison.OrdinalIgnoreCase))
            {
                role.Status = newRoleStatus;
                changed = true;
            }

            var statusChanged = oldStatus != newStatus;

            // An alert needs a flip on this pass, role and global sending both enabled, and an
            // address. It is skipped if this status was already the last one alerted.
            if (statusChanged &&
                role.EmailNotificationsEnabled &&
                emailSendingEnabled &&
                !string.IsNullOrWhiteSpace(notificationEmail) &&
                !string.Equals(role.LastEmailAlertStatus, newRoleStatus, StringComparison.OrdinalIgnoreCase))
            {
                var result = await emailService.SendRoleStatusAlertAsync(
                    notificationEmail,
                    role.Name,
                    newRoleStatus);

                // A failed send is only logged and leaves LastEmailAlertStatus unchanged, but the
                // board's new flag is still saved.
                if (result.Success)
                {
                    role.LastEmailAlertStatus = newRoleStatus;
                    changed = true;

                    _logger.LogInformation(
                        "Role status alert email sent for Role {RoleId} ({RoleName}) to {NotificationEmail}. Status: {Status}",
                        role.RoleId,
                        role.Name,
                        notificationEmail,
                        newRoleStatus);
                }
                else
                {
                    _logger.LogWarning(
                        "Failed to send role status alert for Role {RoleId} ({RoleName}) to {NotificationEmail}. Reason: {Reason}",
                        role.RoleId,
                        role.Name,
                        notificationEmail,
                        result.Message);
                }
            }
        }

        // Board, role and alert edits go out in one save, and a pass with no differences writes
        // nothing.
        if (changed)
        {
            await db.SaveChangesAsync(cancellationToken);
        }
    }
}
