/*
 * Exercises CreditService's local code store and its server calls. Each test starts in a fresh
 * app-data folder through NewCreditServiceWithCodes. The server tests point
 * Settings.Default.ServerUrl at one of two targets. One is a CreditServerHost listener on a free
 * port, which refuses every code and knows no credits. The other is a free port where nothing
 * listens.
 */
using System.Net;
using System.Net.Sockets;
using AudioFilter.Properties;
using AudioFilter.Services;
using CreditServer;

namespace AudioFilter.Tests;

public class CreditTests
{
    private static int FreePort()
    {
        // Port 0 lets the system pick an unused loopback port, and the probe is stopped at once to
        // free that port for the next listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static HttpListener StartServerStandIn()
    {
        int port = FreePort();
        var server = CreditServerHost.Start(port, "1.0.0");
        // ServerUrl is a shared setting, so every later CreditService call in the test goes to
        // this listener; the test's using disposes the listener to stop it.
        Settings.Default.ServerUrl = $"http://localhost:{port}/";
        return server;
    }

    private static CreditService NewCreditServiceWithCodes(params string[] codes)
    {
        TestSupport.UseNewAppDataFolder();
        var service = new CreditService();
        // Seeds the store through SaveUsageCode with true, so each test starts from a known set of
        // unused codes.
        foreach (var code in codes)
            service.SaveUsageCode(code, true);
        return service;
    }

    [Fact]
    public async Task Import_counts_new_and_duplicate_codes_and_export_writes_what_is_stored()
    {
        var service = NewCreditServiceWithCodes("AAA-111");
        string folder = TestSupport.NewTempFolder();
        string import = Path.Combine(folder, "in.credits");
        File.WriteAllLines(import, new[] { "BBB-222", "", "AAA-111", "  CCC-333 ", "BBB-222" });

        var (success, _, imported, duplicates) = await service.ImportCreditsFromFile(import);

        Assert.True(success);
        // Of the five lines, the blank one is skipped. BBB-222 and the trimmed CCC-333 are new.
        // AAA-111, already stored, and the second BBB-222 are duplicates, giving (2, 2) and 3
        // stored codes.
        Assert.Equal((2, 2), (imported, duplicates));
        Assert.Equal(3, service.GetUnusedCodeCount());

        string export = Path.Combine(folder, "out.credits");
        var (exported, _, exportedCount) = service.ExportCreditsToFile(export);
        Assert.True(exported);
        Assert.Equal(3, exportedCount);
        Assert.Equal(new[] { "AAA-111", "BBB-222", "CCC-333" }, File.ReadAllLines(export));
    }

    [Fact]
    public async Task Empty_import_and_export_fail_with_a_message()
    {
        var service = NewCreditServiceWithCodes();
        string blank = Path.Combine(TestSupport.NewTempFolder(), "blank.credits");
        File.WriteAllLines(blank, new[] { "", "  " });

        var (imported, importMessage, _, _) = await service.ImportCreditsFromFile(blank);
        var (exported, exportMessage, _) = service.ExportCreditsToFile(blank + ".out");

        Assert.False(imported);
        Assert.NotEmpty(importMessage);
        Assert.False(exported);
        Assert.NotEmpty(exportMessage);
        // An export with nothing stored must not create the file.
        Assert.False(File.Exists(blank + ".out"));
    }

    [Fact]
    public async Task The_server_stand_in_refuses_every_code_and_they_are_removed()
    {
        var service = NewCreditServiceWithCodes("AAA-111", "BBB-222");
        using var server = StartServerStandIn();

        var (verified, message, code, removed) = await service.ConsumeOneCode("/videos/movie.mp4");

        Assert.False(verified);
        Assert.Null(code);
        // The server refused both seeded codes, so both are removed and none is left to spend.
        Assert.Equal(2, removed);
        Assert.NotEmpty(message);
        Assert.Equal(0, service.GetUnusedCodeCount());
    }

    [Fact]
    public async Task Without_an_answer_from_the_server_nothing_is_spent_or_removed()
    {
        var service = NewCreditServiceWithCodes("AAA-111");
        // Nothing listens on a freshly probed port, so each request fails, and the stored code
        // must stay while the balance stays unchecked.
        Settings.Default.ServerUrl = $"http://localhost:{FreePort()}/";

        var (verified, _, _, removed) = await service.ConsumeOneCode("/videos/movie.mp4");
        var (balanceChecked, _, _) = await service.CheckBalanceAsync("someone@example.com");

        Assert.False(verified);
        Assert.Equal(0, removed);
        Assert.False(balanceChecked);
        Assert.Equal(1, service.GetUnusedCodeCount());
    }

    [Fact]
    public async Task Balance_check_needs_an_email_and_the_stand_in_knows_no_credits()
    {
        var service = NewCreditServiceWithCodes();
        using var server = StartServerStandIn();

        var (noEmail, _, askMessage) = await service.CheckBalanceAsync("  ");
        var (success, count, message) = await service.CheckBalanceAsync("someone@example.com");

        Assert.False(noEmail);
        Assert.Contains("email", askMessage);
        Assert.True(success);
        Assert.Equal(0, count);
        Assert.Contains("No credits", message);
    }
}
