/*
 * Keeps this installation's licensing state in the first LicenseStates row (lowest LicenseStateId)
 * and moves it between trial, activated and released states by posting JSON to server URLs read
 * from the LicenseServer configuration section. Reads go through GetOrCreateLicenseStateAsync,
 * which creates the row on first use. BuildStatusResult turns a row into a status kind with
 * display text. Each online call checks its input and configuration before any network call,
 * writes to the database only after the server reports success, and otherwise throws
 * InvalidOperationException. Every request carries a machine fingerprint: a SHA-256 hash of host
 * and OS details plus a platform machine id when one can be read.
 */
using ESP32_Controller.Data;
using ESP32_Controller.Models;
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace ESP32_Controller.Services;

/// <summary>
/// Each method opens its own short-lived DbContext from the factory, so an entity loaded in one
/// method must be attached again before another context can save it.
/// </summary>
public class LicenseService : ILicenseService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;

    public LicenseService(
        IDbContextFactory<AppDbContext> dbFactory,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration)
    {
        _dbFactory = dbFactory;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
    }

    /// <summary>
    /// Returns the first row by LicenseStateId. When the table is empty it inserts a row with a
    /// fresh 32-character hex InstallationId (Guid "N" format) and NotValidated status. An existing
    /// row with a blank fingerprint is backfilled and saved; otherwise nothing is written. The
    /// returned entity belongs to a context that is disposed on return.
    /// </summary>
    public async Task<LicenseState> GetOrCreateLicenseStateAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var state = await db.LicenseStates
            .OrderBy(l => l.LicenseStateId)
            .FirstOrDefaultAsync();

        if (state == null)
        {
            state = new LicenseState
            {
                InstallationId = Guid.NewGuid().ToString("N"),
                IsActivated = false,
                MachineFingerprintHash = GetMachineFingerprintHash(),
                LastValidationStatus = "NotValidated",
                UpdatedAtUtc = DateTime.UtcNow
            };

            db.LicenseStates.Add(state);
            await db.SaveChangesAsync();
            return state;
        }

        if (string.IsNullOrWhiteSpace(state.MachineFingerprintHash))
        {
            state.MachineFingerprintHash = GetMachineFingerprintHash();
            state.UpdatedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        return state;
    }

    public async Task<LicenseStatusResult> GetStatusAsync()
    {
        var state = await GetOrCreateLicenseStateAsync();
        return BuildStatusResult(state);
    }

    /// <summary>
    /// Only Activated and TrialActive count, so a fresh installation reports false until a trial or
    /// activation has been stored.
    /// </summary>
    public async Task<bool> IsLicensedOrTrialActiveAsync()
    {
        var status = await GetStatusAsync();
        return status.Status is LicenseStatusKind.Activated or LicenseStatusKind.TrialActive;
    }

    /// <summary>
    /// Asks the configured trial URL to start the trial of an installation that is neither
    /// activated nor has trial dates, and stores the dates only when the server reports success.
    /// Any other outcome throws InvalidOperationException and leaves the local row unchanged.
    /// </summary>
    public async Task StartTrialIfNeededAsync()
    {
        var state = await GetOrCreateLicenseStateAsync();
        // Any one of these ends the method without a server call, including a row with only one of
        // the two trial dates set.
        if (state.IsActivated || state.TrialStartedAtUtc.HasValue || state.TrialExpiresAtUtc.HasValue)
        {
            return;
        }

        var trialUrl = _configuration["LicenseServer:TrialUrl"];
        if (string.IsNullOrWhiteSpace(trialUrl))
        {
            throw new InvalidOperationException("License trial server URL is not configured.");
        }

        var client = _httpClientFactory.CreateClient();

        using var response = await client.PostAsJsonAsync(trialUrl, new
        {
            state.InstallationId,
            state.MachineFingerprintHash,
            ProductCode = "A-HAP"
        });

        TrialStatusResponse? trialResponse = null;

        // A non-JSON or empty body would make deserialization throw. The empty catch keeps the
        // value null, so the check below reports the HTTP status instead.
        try
        {
            trialResponse = await response.Content.ReadFromJsonAsync<TrialStatusResponse>();
        }
        catch
        {
        }

        // Both dates must be present, so a reply with Success true but a missing date still fails.
        // The server message wins when it has one; a 503 with no readable body gives "Trial start
        // failed. Server returned HTTP 503."
        if (!response.IsSuccessStatusCode ||
            trialResponse is not { Success: true, TrialStartedAtUtc: not null, TrialExpiresAtUtc: not null })
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(trialResponse?.Message)
                    ? $"Trial start failed. Server returned HTTP {(int)response.StatusCode}."
                    : trialResponse.Message);
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        // state came from an already disposed context. Attaching marks it Unchanged and snapshots
        // its current values, so only changes made after this line are detected on save. Setting
        // the dates before Attach would leave them looking unchanged.
        db.LicenseStates.Attach(state);
        state.TrialStartedAtUtc = trialResponse.TrialStartedAtUtc;
        state.TrialExpiresAtUtc = trialResponse.TrialExpiresAtUtc;
        state.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Writes the activated state after the key has been confirmed, re-reading the row in its own
    /// context and creating it if missing. The trimmed key is stored both as given and as its hex
    /// SHA-256 hash. Activation and validation times share one UtcNow value, and trial dates are
    /// left as they are.
    /// </summary>
    public async Task<LicenseStatusResult> SaveSuccessfulActivationAsync(
        string licenseKey,
        string activationEmail,
        string validationMessage)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            throw new ArgumentException("License key is required.", nameof(licenseKey));
        }

        await using var db = await _dbFactory.CreateDbContextAsync();

        var state = await db.LicenseStates
            .OrderBy(l => l.LicenseStateId)
            .FirstOrDefaultAsync();

        // Unlike GetOrCreateLicenseStateAsync, this new row gets no fingerprint here; the
        // blank-fingerprint check below fills it before the save.
        if (state == null)
        {
            state = new LicenseState
            {
                InstallationId = Guid.NewGuid().ToString("N"),
                IsActivated = false,
                LastValidationStatus = "NotValidated",
                UpdatedAtUtc = DateTime.UtcNow
            };

            db.LicenseStates.Add(state);
        }

        var now = DateTime.UtcNow;

        state.IsActivated = true;
        state.ActivatedAtUtc = now;
        state.LicenseKeyHash = HashText(licenseKey.Trim());
        state.LicenseKey = licenseKey.Trim();

        if (string.IsNullOrWhiteSpace(state.MachineFingerprintHash))
        {
            state.MachineFingerprintHash = GetMachineFingerprintHash();
        }

        // A null email is stored as an empty string, and a blank validationMessage falls back to
        // the default success text.
        state.ActivationEmail = activationEmail?.Trim() ?? string.Empty;
        state.LastValidationAtUtc = now;
        state.LastValidationStatus = "Activated";
        state.LastValidationMessage = string.IsNullOrWhiteSpace(validationMessage)
            ? "License activated successfully."
            : validationMessage.Trim();
        state.UpdatedAtUtc = now;

        await db.SaveChangesAsync();
        return BuildStatusResult(state);
    }

    /// <summary>
    /// Posts the trimmed key, installation id and fingerprint to the activation URL, and hands the
    /// local write to SaveSuccessfulActivationAsync. Failures are checked in order: HTTP status,
    /// then a readable body, then the body's Success flag. Each failure throws with the server
    /// message when one exists, and nothing is saved locally on any failure.
    /// </summary>
    public async Task<LicenseStatusResult> ActivateOnlineAsync(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            throw new ArgumentException("License key is required.", nameof(licenseKey));
        }

        var activationUrl = _configuration["LicenseServer:ActivationUrl"];
        if (string.IsNullOrWhiteSpace(activationUrl))
        {
            throw new InvalidOperationException("License activation server URL is not configured.");
        }

        var state = await GetOrCreateLicenseStateAsync();

        var request = new LicenseActivationRequest
        {
            LicenseKey = licenseKey.Trim(),
            InstallationId = state.InstallationId,
            MachineFingerprintHash = string.IsNullOrWhiteSpace(state.MachineFingerprintHash)
                ? GetMachineFingerprintHash()
                : state.MachineFingerprintHash,
            ProductCode = "A-HAP"
        };

        var client = _httpClientFactory.CreateClient();

        using var response = await client.PostAsJsonAsync(activationUrl, request);

        LicenseActivationResponse? activationResponse = null;

        try
        {
            activationResponse = await response.Content.ReadFromJsonAsync<LicenseActivationResponse>();
        }
        catch
        {
        }

        if (!response.IsSuccessStatusCode)
        {
            var message = activationResponse?.Message;
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(message)
                    ? $"Activation failed. Server returned HTTP {(int)response.StatusCode}."
                    : message);
        }

        if (activationResponse == null)
        {
            throw new InvalidOperationException("Activation failed. The activation server did not return a valid response.");
        }

        if (!activationResponse.Success)
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(activationResponse.Message)
                    ? "Activation failed. The license server rejected this license key."
                    : activationResponse.Message);
        }

        return await SaveSuccessfulActivationAsync(
            licenseKey.Trim(),
            activationResponse.ActivationEmail,
            string.IsNullOrWhiteSpace(activationResponse.Message)
                ? "License activated successfully."
                : activationResponse.Message);
    }

    /// <summary>
    /// Asks the server to free this machine's activation for the key, then clears the local
    /// activation fields. Unlike the other methods it refuses to create a row and throws when none
    /// exists. Load and save share one context, so a backfilled InstallationId or fingerprint is
    /// stored only if the release succeeds.
    /// </summary>
    public async Task<LicenseStatusResult> ReleaseLicenseOnlineAsync(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            throw new ArgumentException("License key is required to release this machine.", nameof(licenseKey));
        }

        var releaseUrl = _configuration["LicenseServer:ReleaseUrl"];
        if (string.IsNullOrWhiteSpace(releaseUrl))
        {
            throw new InvalidOperationException("License release server URL is not configured.");
        }

        await using var db = await _dbFactory.CreateDbContextAsync();

        var state = await db.LicenseStates
            .OrderBy(l => l.LicenseStateId)
            .FirstOrDefaultAsync();

        if (state == null)
        {
            throw new InvalidOperationException("No local license state was found for this installation.");
        }

        if (string.IsNullOrWhiteSpace(state.InstallationId))
        {
            state.InstallationId = Guid.NewGuid().ToString("N");
        }

        if (string.IsNullOrWhiteSpace(state.MachineFingerprintHash))
        {
            state.MachineFingerprintHash = GetMachineFingerprintHash();
        }

        var request = new LicenseActivationRequest
        {
            LicenseKey = licenseKey.Trim(),
            InstallationId = state.InstallationId,
            MachineFingerprintHash = state.MachineFingerprintHash,
            ProductCode = "A-HAP"
        };

        var client = _httpClientFactory.CreateClient();

        using var response = await client.PostAsJsonAsync(releaseUrl, request);

        LicenseActivationResponse? releaseResponse = null;

        try
        {
            releaseResponse = await response.Content.ReadFromJsonAsync<LicenseActivationResponse>();
        }
        catch
        {
        }

        if (!response.IsSuccessStatusCode)
        {
            var message = releaseResponse?.Message;
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(message)
                    ? $"License release failed. Server returned HTTP {(int)response.StatusCode}."
                    : message);
        }

        if (releaseResponse == null)
        {
            throw new InvalidOperationException("License release failed. The license server did not return a valid response.");
        }

        if (!releaseResponse.Success)
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(releaseResponse.Message)
                    ? "License release failed. The license server rejected the request."
                    : releaseResponse.Message);
        }

        // Trial history must remain untouched.
        // Only clear active activation details from this installation.
        var now = DateTime.UtcNow;

        // Afterwards BuildStatusResult falls through to the trial branches: a row whose stored
        // trial expiry is past reports TrialExpired, and one with no trial dates reports
        // TrialNotStarted.
        state.IsActivated = false;
        state.ActivatedAtUtc = null;
        state.LicenseKeyHash = string.Empty;
        state.LicenseKey = string.Empty;
        state.ActivationEmail = string.Empty;
        state.LastValidationAtUtc = now;
        state.LastValidationStatus = "Released";
        state.LastValidationMessage = string.IsNullOrWhiteSpace(releaseResponse.Message)
            ? "License released from this machine."
            : releaseResponse.Message;
        state.UpdatedAtUtc = now;

        await db.SaveChangesAsync();
        return BuildStatusResult(state);
    }

    /// <summary>
    /// Recomputed on each call from current host details, so a renamed machine or changed OS
    /// description yields a different hash than the one stored.
    /// </summary>
    public string GetMachineFingerprintHash()
    {
        var raw = BuildRawMachineFingerprint();
        return HashText(raw);
    }

    /// <summary>
    /// Produces 64 uppercase hex characters from the SHA-256 of the UTF-8 bytes; used for both the
    /// fingerprint and the stored key hash.
    /// </summary>
    private static string HashText(string value)
    {
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Checks in priority order. Activation wins regardless of trial dates; a missing start or
    /// expiry date means not started; otherwise the expiry decides active or expired.
    /// TrialDaysRemaining is null when activated or not started and 0 when expired. The message
    /// names seven days, but the count comes only from the stored expiry.
    /// </summary>
    private static LicenseStatusResult BuildStatusResult(LicenseState state)
    {
        var now = DateTime.UtcNow;

        if (state.IsActivated)
        {
            return new LicenseStatusResult
            {
                Status = LicenseStatusKind.Activated,
                StatusText = "Activated",
                Message = "This installation is activated.",
                TrialStartedAtUtc = state.TrialStartedAtUtc,
                TrialExpiresAtUtc = state.TrialExpiresAtUtc,
                TrialDaysRemaining = null,
                IsActivated = true,
                InstallationId = state.InstallationId
            };
        }

        if (!state.TrialStartedAtUtc.HasValue || !state.TrialExpiresAtUtc.HasValue)
        {
            return new LicenseStatusResult
            {
                Status = LicenseStatusKind.TrialNotStarted,
                StatusText = "Trial not started",
                Message = "The 7-day trial has not started yet.",
                TrialStartedAtUtc = state.TrialStartedAtUtc,
                TrialExpiresAtUtc = state.TrialExpiresAtUtc,
                TrialDaysRemaining = null,
                IsActivated = false,
                InstallationId = state.InstallationId
            };
        }

        // The comparison is inclusive, so the trial still counts as active at the exact expiry
        // instant.
        if (now <= state.TrialExpiresAtUtc.Value)
        {
            var remaining = state.TrialExpiresAtUtc.Value - now;
            // Partial days round up, and the minimum is 1 while active. For example, 2.3 days left
            // gives 3, 0.01 days gives 1, and exactly 0 gives Ceiling 0, which Math.Max raises to
            // 1.
            var days = Math.Max(1, (int)Math.Ceiling(remaining.TotalDays));

            return new LicenseStatusResult
            {
                Status = LicenseStatusKind.TrialActive,
                StatusText = "Trial active",
                Message = $"Your 7-day trial is active. {days} day(s) remaining.",
                TrialStartedAtUtc = state.TrialStartedAtUtc,
                TrialExpiresAtUtc = state.TrialExpiresAtUtc,
                TrialDaysRemaining = days,
                IsActivated = false,
                InstallationId = state.InstallationId
            };
        }

        return new LicenseStatusResult
        {
            Status = LicenseStatusKind.TrialExpired,
            StatusText = "Trial expired",
            Message = "Your 7-day trial has expired. Please activate the software to continue using it.",
            TrialStartedAtUtc = state.TrialStartedAtUtc,
            TrialExpiresAtUtc = state.TrialExpiresAtUtc,
            TrialDaysRemaining = 0,
            IsActivated = false,
            InstallationId = state.InstallationId
        };
    }

    /// <summary>
    /// Joins a fixed product code, machine name, OS description, OS architecture and machine id
    /// with "|", skipping blank parts. Where no machine id is read, the string has four parts
    /// instead of five.
    /// </summary>
    private static string BuildRawMachineFingerprint()
    {
        var machineId = TryReadMachineId();

        var parts = new[]
        {
            "A-HAP",
            Environment.MachineName,
            System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
            machineId
        };

        return string.Join("|", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>
    /// Linux tries /etc/machine-id, then /var/lib/dbus/machine-id; macOS tries /var/db/dbuuid;
    /// other platforms get an empty string. Read errors are swallowed and also yield an empty
    /// string, which the caller drops.
    /// </summary>
    private static string TryReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                if (File.Exists("/etc/machine-id"))
                {
                    return File.ReadAllText("/etc/machine-id").Trim();
                }

                if (File.Exists("/var/lib/dbus/machine-id"))
                {
                    return File.ReadAllText("/var/lib/dbus/machine-id").Trim();
                }
            }

            if (OperatingSystem.IsMacOS())
            {
                if (File.Exists("/var/db/dbuuid"))
                {
                    return File.ReadAllText("/var/db/dbuuid").Trim();
                }
            }
        }
        catch
        {
        }

        return string.Empty;
    }
}
