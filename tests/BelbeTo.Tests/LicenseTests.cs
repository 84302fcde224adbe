/*
 * Tests for license checks. The pure checks on LicenseManager and LicenseExecutionGate all take
 * the same fixed Now, so expiry comparisons are deterministic. The activation test starts the
 * LicenseServer program from the repository's stubs folder on a free loopback port and points
 * BELBETOMD_LICENSE_SERVER_URL at it. In finally it restores the previous value and kills the
 * process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BelbeTo.CLI.Services;
using BelbeTo.Core.Services.Licensing;
using Xunit;

namespace BelbeTo.Tests;

public class LicenseTests
{
    /// <summary>
    /// Fixed clock passed to every check in place of the current time.
    /// </summary>
    private static readonly DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    [Theory]
    [InlineData(null, false)]
    [InlineData(0, true)]
    [InlineData(1, false)]
    [InlineData(-1, true)]
    public void IsLicenseExpired_ExpiryIsInclusiveAtNow(int? expirySecondsFromNow, bool expired)
    {
        // A null expiry never expires. An expiry equal to Now (0) or one second before it (-1)
        // counts as expired, and one second after does not.
        var license = new LicenseFile { LicenseType = LicenseType.Pro, ExpiryDate = expirySecondsFromNow is int s ? Now.AddSeconds(s) : null };
        Assert.Equal(expired, LicenseManager.IsLicenseExpired(license, Now));
    }

    [Theory]
    [InlineData(null, 30, false, null, false)]
    [InlineData(LicenseType.Pro, 30, false, null, true)]
    [InlineData(LicenseType.Pro, -1, false, null, false)]
    [InlineData(LicenseType.Free, 30, false, null, false)]
    [InlineData(LicenseType.Enterprise, 30, true, "acme.com", true)]
    [InlineData(LicenseType.Enterprise, 30, false, "acme.com", false)]
    [InlineData(LicenseType.Enterprise, 30, true, " ", false)]
    public void OnlyActiveProOrVerifiedEnterpriseIsPaid(LicenseType? type, int expiryDays, bool verified, string? domain, bool paid)
    {
        // Paid needs Pro or Enterprise with an expiry still ahead; Enterprise also needs a
        // verified, non-blank domain. So a null license, Free, an expired Pro, an unverified
        // domain or a whitespace domain are all unpaid, and every check agrees on each row.
        var license = type == null ? null : new LicenseFile
        {
            LicenseType = type.Value, ExpiryDate = Now.AddDays(expiryDays), EnterpriseDomainVerified = verified, CompanyDomain = domain
        };

        Assert.Equal(paid, LicenseManager.IsPaidLicense(license, Now));
        Assert.Equal(paid, LicenseManager.IsActiveProLicense(license, Now));
        var status = LicenseExecutionGate.CreateStatus(license, Now);
        Assert.Equal(paid, status.IsPro);
        // An unpaid status caps a session at 5 files; a paid status has no cap (null).
        Assert.Equal(paid ? null : 5, status.Entitlements.MaxFilesPerSession);
    }

    [Fact]
    public async Task Activate_EmptyKeyAsked_KeyRefusedByStandInServer_TierStaysFree()
    {
        // Binding port 0 makes the OS pick a free port, which is read and then released so the
        // server process can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // tests/BelbeTo.Tests/bin/<Configuration>/net10.0 -> stubs/LicenseServer/bin/<Configuration>/net10.0
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // Five parents up from the test output folder reach the repository root; the server dll
        // path reuses the same configuration and framework folder names.
        var root = bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var dll = Path.Combine(root, "stubs", "LicenseServer", "bin", bin.Parent.Name, bin.Name, "LicenseServer.dll");
        using var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port}") { RedirectStandardOutput = true })!;
        var previous = Environment.GetEnvironmentVariable("BELBETOMD_LICENSE_SERVER_URL");
        try
        {
            // Waits up to 30 seconds for the server's first stdout line, which must contain
            // "listening" before any request is made.
            Assert.Contains("listening", await server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)));
            Environment.SetEnvironmentVariable("BELBETOMD_LICENSE_SERVER_URL", $"http://127.0.0.1:{port}/v1");
            var manager = new LicenseManager();

            var empty = await manager.ValidateLicenseKeyAsync("");
            // An empty key yields code EMPTY_KEY with a prompt message.
            Assert.Equal(("EMPTY_KEY", "Please enter a license key."), (empty.Code, empty.Message));

            var refused = await manager.ValidateLicenseKeyAsync("ABC-123");
            Assert.False(refused.Success);
            Assert.Equal("NOT_FOUND", refused.Code);
            // A fresh LicenseManager still reports Free, so the refused key left no stored license
            // behind.
            Assert.Equal(LicenseType.Free, new LicenseManager().CurrentEntitlements.LicenseType);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BELBETOMD_LICENSE_SERVER_URL", previous);
            server.Kill();
        }
    }
}
