/*
 * Runs LicenseService and UpdateService against the local test server that ServerEndpoints points
 * at. The licence tests check how validation and listing end when the server refuses. The update
 * tests check for a newer version, download it with progress reports, and refuse installer URLs
 * that are not https or whose host fails ServerEndpoints.IsTrustedHost.
 */
using BRAVINO.Services;
using Xunit;

namespace GARRENO.Tests;

/// <summary>
/// Runs the licence and update clients against stubs/server (started by .ci/run), which the
/// setting GARRENO_SERVER points at and whose certificate only this run trusts.
/// </summary>
public class LicenseTests
{
    /// <summary>
    /// Only the first URL that UrlsFor yields is used.
    /// </summary>
    private static LicenseService NewService() =>
        new(ServerEndpoints.UrlsFor("/api/licence_check.php").First());

    [Fact]
    public async Task ValidationEndsNotValidWithASavedLicenceAndUnlicensedWithout()
    {
        var service = NewService();
        // Any stored licence is removed first, so the run starts unlicensed whatever earlier runs
        // left behind.
        service.RemoveLicense();
        var none = await service.ValidateLicense();
        Assert.False(none.isValid);
        Assert.Equal("Program nie jest licencjonowany", none.message);

        Assert.True(service.SaveLicense("user@example.com", "GARRENO-TEST-KEY"));
        Assert.True(service.HasLicense());
        // Even with a licence saved, the server's answer leaves validation invalid with an empty
        // licence name, and updates stay disallowed.
        var saved = await service.ValidateLicense();
        Assert.False(saved.isValid);
        Assert.Equal("", saved.licenseName);
        Assert.False(service.CanUpdate());
        // Cleans up so the saved licence does not leak into other tests.
        service.RemoveLicense();
    }

    [Fact]
    public async Task ListingTheLicencesOfAnEmailGivesTheServersRefusal()
    {
        var list = await NewService().ListAvailableLicensesAsync("user@example.com");
        Assert.False(list.Success);
        Assert.Contains("stand-in", list.Error);
        Assert.Empty(list.Licenses);
    }
}

public class UpdateTests
{
    private sealed class Recorder : IProgress<int>
    {
        public readonly List<int> Values = new();
        /// <summary>
        /// The lock guards the list, since progress may be reported from other threads.
        /// </summary>
        public void Report(int value) { lock (Values) Values.Add(value); }
    }

    [Fact]
    public async Task CheckFindsTheNewerVersionAndDownloadFetchesTheWholeInstaller()
    {
        var info = await UpdateService.CheckAsync();
        Assert.NotNull(info);
        Assert.Equal("99.0.0", info!.Version);
        Assert.True(ServerEndpoints.IsTrustedHost(new Uri(info.Url).Host));

        var progress = new Recorder();
        // The installer is downloaded into a temporary path, which is deleted at the end of the
        // test.
        var path = await UpdateService.DownloadAsync(info.Url, progress);
        using var http = new HttpClient();
        var served = await http.GetByteArrayAsync(info.Url);
        // The file on disk must match a separate fetch of the same URL byte for byte.
        Assert.Equal(served, await File.ReadAllBytesAsync(path));
        Assert.Equal(100, progress.Values[^1]);
        // The last report is 100 and at least one report falls strictly between 0 and 100.
        Assert.Contains(progress.Values, v => v > 0 && v < 100);
        File.Delete(path);
    }

    [Fact]
    public async Task AnInstallerThatIsNotHttpsOrNotOnATrustedHostIsRefused()
    {
        var https = (await UpdateService.CheckAsync())!.Url;
        // Swaps only the scheme: "https" followed by the rest becomes "http" followed by the same
        // rest.
        var http = "http" + https["https".Length..];
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.DownloadAsync(http, new Recorder()));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            UpdateService.DownloadAsync("https://untrusted.invalid/garreno_setup.exe", new Recorder()));
    }
}
