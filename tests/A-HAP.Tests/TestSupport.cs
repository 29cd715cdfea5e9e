using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Bunit;
using ESP32_Controller.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Each host reads its data folder from A_HAP_DATA_DIR, a process-wide variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ESP32_Controller.Tests;

/// <summary>
/// The program's own host (Program.cs) in the Production environment, with a temporary data folder.
/// </summary>
public sealed class AppHost : WebApplicationFactory<Program>
{
    public string DataDir { get; }
    public Dictionary<string, string?> Settings { get; } = new();
    public Action<IServiceCollection>? TestServices { get; set; }

    public AppHost(string? dataDir = null)
    {
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("a-hap-test-").FullName;
    }

    /// <summary>
    /// Writes a stored state into the data folder's database before the program starts.
    /// </summary>
    public AppHost Seed(params object[] rows)
    {
        using var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite($"Data Source={Path.Combine(DataDir, "a-hap.db")};Pooling=False").Options);
        db.Database.EnsureCreated();
        db.AddRange(rows);
        db.SaveChanges();
        return this;
    }

    public T Db<T>(Func<AppDbContext, T> query)
    {
        using var db = Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
        return query(db);
    }

    /// <summary>
    /// A bUnit context whose pages get their services from this host, as the program joins them.
    /// </summary>
    public BunitContext Pages(int? signedInUserId = null, string name = "admin")
    {
        // A page's first mail send or password hash can take more than bUnit's 1 s wait on CI.
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(15);
        var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(Services);
        var auth = ctx.AddAuthorization();
        if (signedInUserId.HasValue)
        {
            auth.SetAuthorized(name);
            auth.SetClaims(new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.NameIdentifier, signedInUserId.Value.ToString()));
        }
        return ctx;
    }

    protected override IHost CreateHost(IHostBuilder builder)
    {
        Environment.SetEnvironmentVariable("A_HAP_DATA_DIR", DataDir);
        builder.UseEnvironment("Production");
        return base.CreateHost(builder);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration(c => c.AddInMemoryCollection(Settings));
        if (TestServices != null)
            builder.ConfigureServices(TestServices);
    }
}

public static class Wait
{
    /// <summary>
    /// Mail settings that point the program at an in-process SMTP server on this port.
    /// </summary>
    public static Models.EmailSettings Mail(int port) => new()
    {
        SmtpHost = "127.0.0.1",
        SmtpPort = port,
        EncryptionMode = "None",
        AuthMode = "Password",
        SenderName = "A-HAP",
        SenderEmail = "server@a-hap.test",
        Username = "mailer",
        Secret = "secret",
        IsEnabled = true,
        NotificationEmail = "owner@a-hap.test",
        UpdatedAtUtc = DateTime.UtcNow
    };

    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("The condition did not come true in time.");
            await Task.Delay(200);
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// The licence server stand-in from stubs/, started with node on a free loopback port.
/// </summary>
public sealed class LicenseStandIn : IDisposable
{
    private readonly Process _process;
    public string Url { get; }

    public LicenseStandIn()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs")))
            root = Path.GetDirectoryName(root)!;
        var port = Wait.FreePort();
        Url = $"http://127.0.0.1:{port}/api/license/";
        _process = Process.Start(new ProcessStartInfo("node", $"{Path.Combine(root, "stubs", "license-server.js")} {port}")
        {
            RedirectStandardOutput = true
        })!;
        _process.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
