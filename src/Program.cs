/*
 * Configures and starts the web host. It picks a data folder and creates it. It builds the SQLite
 * schema and patches it in place, seeds the default rows, wires cookie sign-in, and maps the login
 * and logout endpoints. Everything up to Build only registers services and settings. The schema
 * work then runs once through a factory-made context before any request is served. A background
 * trial check is queued only after the host reports it has started.
 */
using ESP32_Controller.Data;
using ESP32_Controller.Models;
using ESP32_Controller.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting.WindowsServices;
using System.Security.Claims;

var isWindowsService =
    OperatingSystem.IsWindows() &&
    WindowsServiceHelpers.IsWindowsService();

if (isWindowsService)
{
    // A Windows service does not start in the install folder, so this makes relative paths resolve
    // against the folder holding the executable.
    Directory.SetCurrentDirectory(AppContext.BaseDirectory);
}

// The content root follows the same rule: the install folder when running as a service, otherwise
// the directory the process was launched from.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = isWindowsService
        ? AppContext.BaseDirectory
        : Directory.GetCurrentDirectory()
});

builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "A-HAP";
});

var envDataDir =
    Environment.GetEnvironmentVariable("A_HAP_DATA_DIR");

// Used only when the environment variable is missing or blank. Windows places the folder under the
// common application data folder; macOS and other systems use fixed absolute paths.
var defaultDataDir =
    OperatingSystem.IsWindows()
        ? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "JallaVan",
            "A-HAP")
        : OperatingSystem.IsMacOS()
            ? "/usr/local/share/JallaVan/A-HAP"
            : "/opt/JallaVan/A-HAP";

// On macOS an override under /usr/share is dropped in favour of the default. For example, a value
// of /usr/share/x ends up as /usr/local/share/JallaVan/A-HAP.
if (OperatingSystem.IsMacOS() &&
    !string.IsNullOrWhiteSpace(envDataDir) &&
    envDataDir.StartsWith("/usr/share", StringComparison.OrdinalIgnoreCase))
{
    envDataDir = null;
}

var dataDir =
    string.IsNullOrWhiteSpace(envDataDir)
        ? defaultDataDir
        : envDataDir;

// CreateDirectory succeeds when the folder already exists, so this runs on every start. It must
// run before the database and settings file paths below are used.
Directory.CreateDirectory(dataDir);

var dbPath = Path.Combine(dataDir, "a-hap.db");

var runtimeSettingsPath =
    Path.Combine(dataDir, "runtime-settings.json");

// Publishes the settings file path in configuration under the RuntimeSettingsPath key, so code
// resolving IConfiguration can locate the file.
builder.Configuration["RuntimeSettingsPath"] = runtimeSettingsPath;

// This source is added after the default ones, so its keys override appsettings for the same
// names. A missing file is not an error, and edits are read only at the next start.
builder.Configuration.AddJsonFile(
    runtimeSettingsPath,
    optional: true,
    reloadOnChange: false
);

// The port comes from WebServer:Port in any configuration source, falling back to 5233 when it is
// absent.
var webPort =
    builder.Configuration.GetValue<int?>("WebServer:Port") ?? 5233;

builder.WebHost.UseUrls($"http://0.0.0.0:{webPort}");

builder.Logging.ClearProviders();
builder.Logging.AddConsole();
builder.Logging.AddDebug();
builder.Logging.SetMinimumLevel(LogLevel.Information);

builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents();

builder.Services.AddScoped<IEmailService, EmailService>();
builder.Services.AddScoped<BugReportService>();
builder.Services.AddScoped<IPasswordResetService, PasswordResetService>();
builder.Services.AddHttpClient();
builder.Services.AddScoped<ILicenseService, LicenseService>();

builder.Services.AddControllers();

// The cookie scheme is the default. Unauthenticated requests and denied requests both go to
// /login. Sliding expiration renews the seven-day window on activity.
builder.Services
    .AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = "/login";
        options.AccessDeniedPath = "/login";
        options.ExpireTimeSpan = TimeSpan.FromDays(7);
        options.SlidingExpiration = true;
    });

builder.Services.AddAuthorization(options =>
{
    // Gates on the role claim that the login endpoint copies from the user's Role column.
    options.AddPolicy("ManageSettings", policy => policy.RequireRole("Admin"));
});
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddHttpContextAccessor();

// Registers both a scoped context and a factory for the same SQLite file. Startup and the login
// endpoint take the factory and dispose their own contexts.
builder.Services.AddDbContext<AppDbContext>(options =>
{
    options.UseSqlite($"Data Source={dbPath}");
});

builder.Services.AddDbContextFactory<AppDbContext>(options =>
{
    options.UseSqlite($"Data Source={dbPath}");
});

builder.Services.AddHostedService<BoardStatusWorker>();

builder.Services.AddSingleton<IScheduleWakeup, ScheduleWakeup>();
builder.Services.AddHostedService<ScheduleWorker>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var dbFactory =
        scope.ServiceProvider
            .GetRequiredService<IDbContextFactory<AppDbContext>>();

    using var db = dbFactory.CreateDbContext();

    // EnsureCreated builds the full model only when the database does not exist. It never alters
    // an existing file, which is why the raw statements below add newer tables and columns by
    // hand.
    db.Database.EnsureCreated();

    // Write-ahead logging lets readers proceed while a write is in progress, which suits web
    // requests and background workers sharing one file.
    db.Database.ExecuteSqlRaw(
        "PRAGMA journal_mode=WAL;"
    );

    db.Database.ExecuteSqlRaw(
        "PRAGMA synchronous=NORMAL;"
    );

    // Each statement sits in its own try block, so one failure does not stop the rest. The CREATE
    // statements use IF NOT EXISTS, so they are no-ops once applied.
    try
    {
        db.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS FiredTriggers (
                ScheduleId  INTEGER NOT NULL,
                TriggerTime TEXT    NOT NULL,
                TriggerType INTEGER NOT NULL,
                FiredAt     TEXT    NOT NULL,
                CONSTRAINT PK_FiredTriggers PRIMARY KEY (ScheduleId, TriggerTime, TriggerType)
            );");
    }
    catch
    {
    }

    try
    {
        db.Database.ExecuteSqlRaw(@"
            CREATE INDEX IF NOT EXISTS IX_FiredTriggers_FiredAt
            ON FiredTriggers (FiredAt);");
    }
    catch
    {
    }

    try
    {
        // SQLite has no ADD COLUMN IF NOT EXISTS. On an already patched database this throws a
        // duplicate-column error, and the empty catch lets startup continue.
        db.Database.ExecuteSqlRaw(@"
            ALTER TABLE RoleOutputs
            ADD COLUMN LastStatusWrittenAt TEXT NULL;");
    }
    catch
    {
        // column already exists
    }

    try
    {
        db.Database.ExecuteSqlRaw(@"
            ALTER TABLE OutputSchedules
            ADD COLUMN ScheduleEndsAt TEXT NULL;");
    }
    catch
    {
        // column already exists
    }

    try
    {
        db.Database.ExecuteSqlRaw(@"
            ALTER TABLE Roles
            ADD COLUMN EmailNotificationsEnabled INTEGER NOT NULL DEFAULT 0;");
    }
    catch
    {
        // column already exists
    }

    try
    {
        db.Database.ExecuteSqlRaw(@"
            ALTER TABLE Roles
            ADD COLUMN LastEmailAlertStatus TEXT NOT NULL DEFAULT '';");
    }
    catch
    {
        // column already exists
    }

    try
    {
        db.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS EmailSettings (
                EmailSettingsId INTEGER NOT NULL CONSTRAINT PK_EmailSettings PRIMARY KEY AUTOINCREMENT,
                SmtpHost TEXT NOT NULL,
                SmtpPort INTEGER NOT NULL,
                EncryptionMode TEXT NOT NULL,
                AuthMode TEXT NOT NULL,
                SenderName TEXT NOT NULL,
                SenderEmail TEXT NOT NULL,
                Username TEXT NOT NULL,
                Secret TEXT NOT NULL,
                IsEnabled INTEGER NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );");
    }
    catch
    {
    }

    try
    {
        db.Database.ExecuteSqlRaw(@"
            ALTER TABLE EmailSettings
            ADD COLUMN NotificationEmail TEXT NOT NULL DEFAULT '';");
    }
    catch
    {
        // column already exists
    }

    try
    {
        db.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS BugReportSettings (
                BugReportSettingsId INTEGER NOT NULL CONSTRAINT PK_BugReportSettings PRIMARY KEY AUTOINCREMENT,
                IsEnabled INTEGER NOT NULL DEFAULT 1,
                UpdatedAtUtc TEXT NOT NULL
            );");
    }
    catch
    {
    }

    try
    {
        db.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS LicenseStates (
                LicenseStateId INTEGER NOT NULL CONSTRAINT PK_LicenseStates PRIMARY KEY AUTOINCREMENT,
                InstallationId TEXT NOT NULL,
                TrialStartedAtUtc TEXT NULL,
                TrialExpiresAtUtc TEXT NULL,
                IsActivated INTEGER NOT NULL DEFAULT 0,
                ActivatedAtUtc TEXT NULL,
                LicenseKeyHash TEXT NOT NULL DEFAULT '',
                LicenseKey TEXT NOT NULL DEFAULT '',
                MachineFingerprintHash TEXT NOT NULL DEFAULT '',
                ActivationEmail TEXT NOT NULL DEFAULT '',
                LastValidationAtUtc TEXT NULL,
                LastValidationStatus TEXT NOT NULL DEFAULT 'NotValidated',
                LastValidationMessage TEXT NOT NULL DEFAULT '',
                UpdatedAtUtc TEXT NOT NULL
            );");
    }
    catch
    {
    }

    try
    {
        // Covers databases whose LicenseStates table was created before this column existed. On
        // newer files the CREATE above already includes it and this statement throws harmlessly.
        db.Database.ExecuteSqlRaw(@"
            ALTER TABLE LicenseStates
            ADD COLUMN LicenseKey TEXT NOT NULL DEFAULT '';");
    }
    catch
    {
        // column already exists
    }

    try
    {
        db.Database.ExecuteSqlRaw(@"
            CREATE UNIQUE INDEX IF NOT EXISTS IX_LicenseStates_InstallationId
            ON LicenseStates (InstallationId);");
    }
    catch
    {
    }

    try
    {
        db.Database.ExecuteSqlRaw(@"
            ALTER TABLE AppUsers
            ADD COLUMN FailedLoginAttempts INTEGER NOT NULL DEFAULT 0;");
    }
    catch
    {
        // column already exists
    }

    try
    {
        db.Database.ExecuteSqlRaw(@"
            ALTER TABLE AppUsers
            ADD COLUMN LockoutEndUtc TEXT NULL;");
    }
    catch
    {
        // column already exists
    }


    try
    {
        // Deleting a user removes that user's reset tokens through the cascade. SQLite enforces
        // this only when foreign keys are enabled on the connection.
        db.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS PasswordResetTokens (
                PasswordResetTokenId INTEGER NOT NULL CONSTRAINT PK_PasswordResetTokens PRIMARY KEY AUTOINCREMENT,
                UserId INTEGER NOT NULL,
                TokenHash TEXT NOT NULL,
                ExpiresAtUtc TEXT NOT NULL,
                IsUsed INTEGER NOT NULL DEFAULT 0,
                CreatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_PasswordResetTokens_AppUsers_UserId FOREIGN KEY (UserId) REFERENCES AppUsers (UserId) ON DELETE CASCADE
            );");
    }
    catch
    {
    }

    try
    {
        // The unique index on the stored hash makes a token lookup return at most one row.
        db.Database.ExecuteSqlRaw(@"
            CREATE UNIQUE INDEX IF NOT EXISTS IX_PasswordResetTokens_TokenHash
            ON PasswordResetTokens (TokenHash);");
    }
    catch
    {
    }

    try
    {
        db.Database.ExecuteSqlRaw(@"
            CREATE INDEX IF NOT EXISTS IX_PasswordResetTokens_ExpiresAtUtc
            ON PasswordResetTokens (ExpiresAtUtc);");
    }
    catch
    {
    }

    // The seeding blocks run after the schema patches, so the columns they write exist. Each one
    // only inserts into an empty table, so restarts never create duplicates.
    if (!db.AppUsers.Any())
    {
        // The seeded account has the Admin role, so it satisfies the ManageSettings policy from
        // the first sign-in.
        db.AppUsers.Add(new AppUser
        {
            Username = "admin",
            Email = "admin@local",
            PasswordHash = PasswordService.HashPassword("Admin123!"),
            Role = "Admin",
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            FailedLoginAttempts = 0,
            LockoutEndUtc = null
        });

        db.SaveChanges();
    }

    if (!db.EmailSettings.Any())
    {
        // Email starts disabled with an empty host and sender, on port 587 with StartTls, until an
        // administrator fills them in.
        db.EmailSettings.Add(new EmailSettings
        {
            SmtpHost = "",
            SmtpPort = 587,
            EncryptionMode = "StartTls",
            AuthMode = "AppPassword",
            SenderName = "Arbiter - Home Automation Platform",
            SenderEmail = "",
            Username = "",
            Secret = "",
            IsEnabled = false,
            NotificationEmail = "",
            UpdatedAtUtc = DateTime.UtcNow
        });

        db.SaveChanges();
    }

    if (!db.BugReportSettings.Any())
    {
        db.BugReportSettings.Add(new BugReportSettings
        {
            IsEnabled = true,
            UpdatedAtUtc = DateTime.UtcNow
        });

        db.SaveChanges();
    }
}

// Outside Development, unhandled exceptions re-execute /Error in a fresh scope, and HSTS headers
// are sent.
if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error", createScopeForErrors: true);
    app.UseHsts();
}

// Authentication must come before authorization so the cookie principal exists when policies are
// checked. Antiforgery follows both.
app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();

app.MapStaticAssets();
app.MapControllers();

// Form fields arrive through model binding. Every failure path redirects to the same error query
// string, so the response does not reveal which check failed.
app.MapPost(
    "/login",
    async (
        HttpContext httpContext,
        [FromForm] string Username,
        [FromForm] string Password,
        [FromForm] string ReturnUrl,
        [FromForm] string? RememberMe,
        IDbContextFactory<AppDbContext> dbFactory) =>
    {
        if (string.IsNullOrWhiteSpace(Username) ||
            string.IsNullOrWhiteSpace(Password))
        {
            return Results.Redirect("/login?error=invalid");
        }

        await using var db =
            await dbFactory.CreateDbContextAsync();

        // Matches the input against either the username or the email of an active account. A
        // deactivated account is treated the same as an unknown one.
        var user =
            await db.AppUsers.FirstOrDefaultAsync(u =>
                u.IsActive &&
                (u.Username == Username || u.Email == Username));

        // A locked-out account is refused without a password check until its lockout ends.
        if (user != null &&
            user.LockoutEndUtc > DateTime.UtcNow)
        {
            return Results.Redirect("/login?error=invalid");
        }

        // An unknown user takes this branch with nothing to count, so failed attempts are recorded
        // only for real accounts.
        if (user == null ||
            !PasswordService.VerifyPassword(
                Password,
                user.PasswordHash))
        {
            // Five wrong passwords in a row lock the account for five minutes.
            if (user != null)
            {
                user.FailedLoginAttempts++;
                if (user.FailedLoginAttempts >= 5)
                {
                    user.FailedLoginAttempts = 0;
                    user.LockoutEndUtc = DateTime.UtcNow.AddMinutes(5);
                }

                await db.SaveChangesAsync();
            }

            return Results.Redirect("/login?error=invalid");
        }

        // A successful sign-in clears both the counter and any expired lockout, so earlier misses
        // do not carry over to the next session.
        user.FailedLoginAttempts = 0;
        user.LockoutEndUtc = null;
        await db.SaveChangesAsync();

        // The NameIdentifier holds the numeric user id as text. Role feeds RequireRole in the
        // authorization policy.
        var claims = new List<Claim>
        {
            new(
                ClaimTypes.NameIdentifier,
                user.UserId.ToString()),

            new(
                ClaimTypes.Name,
                user.Username),

            new(
                ClaimTypes.Email,
                user.Email),

            new(
                ClaimTypes.Role,
                user.Role)
        };

        var identity =
            new ClaimsIdentity(
                claims,
                CookieAuthenticationDefaults.AuthenticationScheme);

        var principal =
            new ClaimsPrincipal(identity);

        // Only the exact text true, in any letter case, makes the cookie persistent. A missing
        // checkbox gives null, which yields false.
        var isPersistent =
            string.Equals(
                RememberMe,
                "true",
                StringComparison.OrdinalIgnoreCase);

        var authProperties =
            new AuthenticationProperties
            {
                IsPersistent = isPersistent,
                AllowRefresh = true
            };

        // A persistent cookie gets an explicit seven-day expiry. Without it the browser drops the
        // cookie when it closes, while the ticket is still limited by the scheme's seven-day
        // window.
        if (isPersistent)
        {
            authProperties.ExpiresUtc =
                DateTimeOffset.UtcNow.AddDays(7);
        }

        await httpContext.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            principal,
            authProperties);

        // Accepts only paths on this site. The value must start with one slash, not two slashes or
        // slash-backslash, which browsers read as another host, and it must contain no control
        // characters. For example, /settings is kept, while //host/x falls back to /.
        var isLocalReturnUrl =
            !string.IsNullOrWhiteSpace(ReturnUrl) &&
            ReturnUrl.StartsWith('/') &&
            (ReturnUrl.Length == 1 ||
                (ReturnUrl[1] != '/' && ReturnUrl[1] != '\\')) &&
            !ReturnUrl.Any(char.IsControl);

        return Results.Redirect(
            isLocalReturnUrl
                ? ReturnUrl
                : "/");
    });

app.MapPost(
    "/logout",
    async (HttpContext httpContext) =>
    {
        // Removes the authentication cookie. The handler is a POST and marked anonymous, so it
        // also works once the session has already lapsed.
        await httpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);

        return Results.Redirect("/login");
    })
    .AllowAnonymous();

app.MapRazorComponents<ESP32_Controller.Components.App>()
    .AddInteractiveServerRenderMode();

app.Lifetime.ApplicationStarted.Register(() =>
{
    // Task.Run keeps the started callback from blocking host startup. The license service is
    // scoped, so it is resolved from a scope created for this one call.
    _ = Task.Run(async () =>
    {
        try
        {
            using var startupScope = app.Services.CreateScope();
            var licenseService = startupScope.ServiceProvider.GetRequiredService<ILicenseService>();
            await licenseService.StartTrialIfNeededAsync();
        }
        catch (Exception ex)
        {
            // A separate scope is created here because the one from the try block has already been
            // disposed by the time the catch runs. A failure is logged, not rethrown, so the site
            // keeps running.
            using var startupScope = app.Services.CreateScope();
            var loggerFactory = startupScope.ServiceProvider.GetRequiredService<ILoggerFactory>();
            var startupLogger = loggerFactory.CreateLogger("A-HAP Startup");
            startupLogger.LogError(ex, "Trial startup check failed after application start.");
        }
    });
});

// Blocks until the host shuts down. The hosted workers and the queued trial check run alongside
// request handling.
app.Run();
