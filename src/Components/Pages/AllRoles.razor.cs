/*
 * Loads every role and every board from the database and turns them into display rows, then
 * reloads them every five seconds through a timer until the component is disposed. Each timer tick
 * moves onto the component's dispatcher, reloads the rows and re-renders. An overlapping load is
 * skipped, so a tick that arrives mid-load is dropped. The last two methods only navigate to the
 * add or manage pages.
 */
using ESP32_Controller.Data;
using ESP32_Controller.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using ESP32_Controller.Components.Layout;

namespace ESP32_Controller.Components.Pages;

public partial class AllRoles : IDisposable
{
    /// <summary>
    /// A factory lets each load, including timer-driven ones, use its own short-lived context.
    /// </summary>
    [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    private List<RoleRow> RoleRows = new();
    private bool _isLoading = false;
    private Timer? _refreshTimer;
    private bool _disposed;

    private class RoleRow
    {
        public int RoleId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool IsOnline { get; set; }
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadRolesAsync();

        // Leaving the page while the load awaited disposes it first; a timer made after that
        // would never be stopped.
        if (_disposed) return;

        // The first tick fires after five seconds and then every five seconds; the callback runs
        // off the dispatcher, so InvokeAsync is needed before touching RoleRows or rendering.
        _refreshTimer = new Timer(async _ =>
        {
            try
            {
                await InvokeAsync(async () =>
                {
                    await LoadRolesAsync();
                    StateHasChanged();
                });
            }
            catch (Exception ex)
            {
                // The lambda is async void, so an exception left to escape it could not be awaited
                // and could end the process.
                Console.WriteLine($"AllRoles auto-refresh error: {ex}");
            }
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    private async Task LoadRolesAsync()
    {
        // Skips the call if a load is still running, so overlapping loads don't race to set
        // RoleRows.
        if (_isLoading) return;
        _isLoading = true;

        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            var roles = await db.Roles
                .AsNoTracking()
                .OrderBy(r => r.RoleId)
                .ToListAsync();

            var boards = await db.BoardDevices
                .AsNoTracking()
                .ToListAsync();

            RoleRows = roles.Select(role =>
            {
                // A role with no board shows as offline; with several boards, the first in query
                // order decides.
                var board = boards.FirstOrDefault(b => b.RoleId == role.RoleId);

                return new RoleRow
                {
                    RoleId = role.RoleId,
                    Name = role.Name ?? string.Empty,
                    Description = role.Description ?? string.Empty,
                    IsOnline = board?.IsOnline ?? false
                };
            }).ToList();
        }
        finally
        {
            // Cleared in finally so a failed query doesn't block every later refresh.
            _isLoading = false;
        }
    }

    private void GoToAddNewRole()
    {
        Nav.NavigateTo("/add-new-role");
    }

    private void ManageRole(int roleId)
    {
        Nav.NavigateTo($"/manage-role/{roleId}");
    }

    public void Dispose()
    {
        _disposed = true;
        _refreshTimer?.Dispose();
    }
}
