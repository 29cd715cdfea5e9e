/*
 * Tests of the licence service, and of how the board poll depends on it. Each test seeds a
 * LicenseState or sets licence server URLs through host.Settings. It then resolves ILicenseService
 * from a fresh scope and compares thrown messages, status results and the stored row. NotStarted
 * builds a row with no trial dates; Trial builds one with trial dates relative to now.
 */
using System.Net;
using ESP32_Controller.Models;
using ESP32_Controller.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ESP32_Controller.Tests;

public class LicenseTests
{
    private static LicenseState NotStarted() => new() { InstallationId = "test-installation", UpdatedAtUtc = DateTime.UtcNow };

    private static LicenseState Trial(double startedDaysAgo, double expiresInDays) => new()
    {
        InstallationId = "test-installation",
        TrialStartedAtUtc = DateTime.UtcNow.AddDays(-startedDaysAgo),
        TrialExpiresAtUtc = DateTime.UtcNow.AddDays(expiresInDays),
        UpdatedAtUtc = DateTime.UtcNow
    };

    [Fact]
    public async Task LicenceServerRefusalsComeBackAndLeaveTheStateUnactivated()
    {
        using var standIn = new LicenseStandIn();
        using var host = new AppHost().Seed(NotStarted());
        // Both URLs lead to a local server whose answers the service turns into refusal
        // exceptions.
        host.Settings["LicenseServer:ActivationUrl"] = standIn.Url + "activate";
        host.Settings["LicenseServer:TrialUrl"] = standIn.Url + "trial";
        using var scope = host.Services.CreateScope();
        var license = scope.ServiceProvider.GetRequiredService<ILicenseService>();

        var activation = await Assert.ThrowsAsync<InvalidOperationException>(() => license.ActivateOnlineAsync("ABCD-1234"));
        Assert.Equal("The licence server refused this activation.", activation.Message);
        var trial = await Assert.ThrowsAsync<InvalidOperationException>(() => license.StartTrialIfNeededAsync());
        Assert.Equal("The licence server refused to start a trial.", trial.Message);

        // After both refusals the stored row is unchanged: not activated, no trial start, status
        // TrialNotStarted, and no access.
        var state = host.Db(db => db.LicenseStates.Single());
        Assert.False(state.IsActivated);
        Assert.Null(state.TrialStartedAtUtc);
        Assert.Equal(LicenseStatusKind.TrialNotStarted, (await license.GetStatusAsync()).Status);
        Assert.False(await license.IsLicensedOrTrialActiveAsync());
    }

    [Fact]
    public async Task ActivationNeedsAKeyAndAConfiguredServer()
    {
        using var host = new AppHost();
        // An empty ActivationUrl counts as not configured.
        host.Settings["LicenseServer:ActivationUrl"] = "";
        using var scope = host.Services.CreateScope();
        var license = scope.ServiceProvider.GetRequiredService<ILicenseService>();

        // The whitespace-only key is rejected before the URL is checked, so this first call fails
        // on the key even though the URL is empty. StartsWith allows for text that
        // ArgumentException appends, such as a parameter name.
        var noKey = await Assert.ThrowsAsync<ArgumentException>(() => license.ActivateOnlineAsync(" "));
        Assert.StartsWith("License key is required.", noKey.Message);
        var noUrl = await Assert.ThrowsAsync<InvalidOperationException>(() => license.ActivateOnlineAsync("ABCD-1234"));
        Assert.Equal("License activation server URL is not configured.", noUrl.Message);
    }

    [Fact]
    public async Task StatusFollowsTheStoredState()
    {
        using var host = new AppHost();
        // The trial started 4.9 days ago and has 2.1 days left, and the remaining days round up:
        // 2.1 gives 3, not 2.
        host.Seed(Trial(startedDaysAgo: 4.9, expiresInDays: 2.1));
        using var scope = host.Services.CreateScope();
        var license = scope.ServiceProvider.GetRequiredService<ILicenseService>();

        var active = await license.GetStatusAsync();
        Assert.Equal((LicenseStatusKind.TrialActive, 3), (active.Status, active.TrialDaysRemaining));
        Assert.True(await license.IsLicensedOrTrialActiveAsync());

        // After saves a change through a separate database context and then asks again. Each
        // status therefore comes from the stored row, not from anything the service kept.
        async Task<LicenseStatusResult> After(Action<LicenseState> change)
        {
            host.Db(db =>
            {
                change(db.LicenseStates.Single());
                return db.SaveChanges();
            });
            return await license.GetStatusAsync();
        }

        // An expiry one minute ago gives TrialExpired with 0 days remaining, and access ends.
        var expired = await After(s => s.TrialExpiresAtUtc = DateTime.UtcNow.AddMinutes(-1));
        Assert.Equal((LicenseStatusKind.TrialExpired, 0), (expired.Status, expired.TrialDaysRemaining));
        Assert.False(await license.IsLicensedOrTrialActiveAsync());

        // IsActivated wins even though the trial is still expired.
        Assert.Equal(LicenseStatusKind.Activated, (await After(s => s.IsActivated = true)).Status);
        Assert.True(await license.IsLicensedOrTrialActiveAsync());

        // With activation off and no start date, the trial reads as not started although the past
        // expiry is still stored, so a missing start is checked before the expiry.
        // TrialDaysRemaining is then null, not 0.
        var notStarted = await After(s => (s.IsActivated, s.TrialStartedAtUtc) = (false, null));
        Assert.Equal(LicenseStatusKind.TrialNotStarted, notStarted.Status);
        Assert.Null(notStarted.TrialDaysRemaining);
    }

    [Fact]
    public async Task BoardPollGetsStoredStatesOnlyWhileTheTrialIsActive()
    {
        using var host = new AppHost();
        // The roles get ids 1 and 2 in seed order. Pump on pin 4 is stored on, Lamp on pin 5 is
        // stored off, and no trial has started.
        host.Seed(NotStarted(), new Role { Name = "Garden" }, new Role { Name = "Empty" },
            new RoleOutput { RoleId = 1, Name = "Pump", GpioPin = 4, Status = true },
            new RoleOutput { RoleId = 1, Name = "Lamp", GpioPin = 5, Status = false });
        var client = host.CreateClient();

        // The board query names a role id. 0 is a bad request, while role 2, which has no outputs,
        // and the unknown role 9 both answer an empty JSON object.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/esp/outputs?board=0")).StatusCode);
        Assert.Equal("{}", await client.GetStringAsync("/api/esp/outputs?board=2"));
        Assert.Equal("{}", await client.GetStringAsync("/api/esp/outputs?board=9"));
        // With no running trial every pin reports 0, even Pump's stored on state. The JSON maps
        // each GPIO pin to 1 or 0.
        Assert.Equal("{\"4\":0,\"5\":0}", await client.GetStringAsync("/api/esp/outputs?board=1"));

        // Starting a trial and setting the first output on in the database is enough for the next
        // poll to report pin 4 as 1.
        host.Db(db =>
        {
            db.LicenseStates.Single().TrialExpiresAtUtc = DateTime.UtcNow.AddDays(3);
            db.LicenseStates.Single().TrialStartedAtUtc = DateTime.UtcNow.AddDays(-4);
            db.RoleOutputs.First().Status = true;
            return db.SaveChanges();
        });
        Assert.Equal("{\"4\":1,\"5\":0}", await client.GetStringAsync("/api/esp/outputs?board=1"));

        var board = host.Db(db => db.BoardDevices.Single(b => b.RoleId == 1));
        // The poll registered a board for role 1 and stamped its LastSeen in local time, which is
        // why it is compared with DateTime.Now.
        Assert.True(DateTime.Now - board.LastSeen < TimeSpan.FromSeconds(30));
    }
}
