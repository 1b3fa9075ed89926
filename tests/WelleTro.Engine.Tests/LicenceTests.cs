/*
 * Checks the licence service in two tests. The first steps GetStatus through four cases: a missing
 * config, a config with no recorded validation, a validation older than the offline grace, and one
 * dated in the future. The second activates a key against a local Python licence server that
 * refuses it, then reads the saved state file. Both tests share one temporary build folder and the
 * fixed state path, so each deletes the state file before its first check.
 */
using System.Diagnostics;
using System.Text.Json;

namespace WelleTro.Engine.Tests;

/// <summary>
/// The licence check (WeltetecLicenseService) over the config in the build's folder and the state
/// file in the settings folder, and activation against the licence-server stand-in (stubs/licence-server), which refuses.
/// </summary>
public sealed class LicenceTests
{
    /// <summary>
    /// The product and variant ids 22 and 33 match the ones written into the state files below;
    /// OfflineGraceDays keeps the config's default.
    /// </summary>
    private static readonly WeltetecLicenseConfig Configured = new() { StoreId = 11, ProductId = 22, VariantIds = [33] };
    /// <summary>
    /// Created once for the class and shared by both tests, which each rewrite the config inside
    /// it.
    /// </summary>
    private static readonly string BuildDirectory = Directory.CreateTempSubdirectory("licence-build").FullName;

    private static void Write(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value));
    }

    [Fact]
    public void CheckAnswersNotLicensedWithoutACurrentServerValidation()
    {
        var service = new WeltetecLicenseService(buildDirectory: BuildDirectory);
        // The config is removed from the build folder and written only into the settings folder;
        // the first status shows that this copy alone does not make the service configured.
        File.Delete(service.ConfigPath);
        Write(Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, Path.GetFileName(service.ConfigPath)), Configured);
        File.Delete(WeltetecLicenseService.StatePath);
        var unconfigured = service.GetStatus();
        Assert.False(unconfigured.IsLicensed);
        Assert.Equal("unconfigured", unconfigured.State);

        Write(service.ConfigPath, Configured);
        var never = service.GetStatus();
        Assert.True(never.Configured);
        Assert.False(never.IsLicensed);
        Assert.Null(never.LastValidatedUtc);

        // Dated one day more than the grace window ago, so OfflineGraceUntilUtc already lies a day
        // in the past; with 7 grace days, validation was 8 days ago and grace ended yesterday.
        var validated = DateTimeOffset.UtcNow.AddDays(-Configured.OfflineGraceDays - 1);
        Write(WeltetecLicenseService.StatePath, new WeltetecLicenseState
        {
            InstanceId = "i-1", LicenseStatus = "active", ProductId = 22, VariantId = 33,
            LastValidatedUtc = validated, OfflineGraceUntilUtc = validated.AddDays(Configured.OfflineGraceDays),
        });
        var expired = service.GetStatus();
        Assert.False(expired.IsLicensed);
        Assert.False(expired.IsWithinOfflineGrace);
        Assert.Equal("expired", expired.State);

        // A validation stamped a day ahead of the clock does not count as licensed either.
        var tomorrow = DateTimeOffset.UtcNow.AddDays(1);
        Write(WeltetecLicenseService.StatePath, new WeltetecLicenseState
        {
            InstanceId = "i-1", LicenseStatus = "active", ProductId = 22, VariantId = 33,
            LastValidatedUtc = tomorrow, OfflineGraceUntilUtc = tomorrow.AddDays(Configured.OfflineGraceDays),
        });
        Assert.False(service.GetStatus().IsLicensed);
    }

    [Fact]
    public async Task KeyRefusedByTheLicenceServerIsNotLicensedAndTheStateRecordsTheRefusal()
    {
        Write(Path.Combine(BuildDirectory, "weltetec-license-config.json"), Configured);
        Directory.CreateDirectory(ChatGptIntegrationSettings.SettingsDirectory);
        File.Delete(WeltetecLicenseService.StatePath);
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "licence-server", "licence-server"))) root = Path.GetDirectoryName(root)!;
        var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(root, "stubs", "licence-server", "licence-server"));
        using var server = Process.Start(info)!;
        try
        {
            // The server prints its base address as the first line on standard output, which is
            // why stdout is redirected.
            var address = new Uri((await server.StandardOutput.ReadLineAsync())!);
            var status = await new WeltetecLicenseService(address, BuildDirectory).ActivateAsync("WELTETEC-KEY-1234", default);
            Assert.False(status.IsLicensed);
            Assert.Equal("refused", status.State);

            var state = JsonSerializer.Deserialize<WeltetecLicenseState>(File.ReadAllText(WeltetecLicenseService.StatePath))!;
            Assert.Equal("refused", state.LicenseStatus);
            Assert.Contains("license_key not found", state.LastError);
            Assert.Null(state.LastValidatedUtc);
            // The refusal is kept in the state file with the server's error text and no validation
            // time, and the key itself is not written there.
            Assert.DoesNotContain("WELTETEC-KEY-1234", File.ReadAllText(WeltetecLicenseService.StatePath));
        }
        finally
        {
            // Killed in finally so the server process ends even when an assertion fails.
            server.Kill();
        }
    }
}
