/*
 * Tests the donor, database, translation and PDF services directly, without starting the app. The
 * donor tests point DonorService at a local API server, or at a port where nothing listens,
 * through an environment variable that is set before the service is made.
 */
using DonorApi;

namespace TixView.Tests;

public class ServiceTests
{
    [Fact]
    public async Task DonorServiceRegistersTheDeviceAndAsksForAds()
    {
        // Listens on a free port and is disposed when the test ends.
        using var api = new DonorApiServer(TestApp.FreePort());
        Environment.SetEnvironmentVariable("TIXVIEW_DONOR_API", api.BaseUrl);
        var donors = new DonorService();
        var email = $"{Guid.NewGuid():N}@correo.es";

        Assert.True(await donors.RegisterDeviceAsync(email, "pc-1", "WinUI", "PC"));
        Assert.True(DatabaseService.IsDeviceRegistered(email, "pc-1"));
        Assert.True(await donors.ShouldShowAdsAsync(email, "pc-1", "WinUI"));

        // Once the address is a local donor, ads are no longer asked for.
        DatabaseService.RegisterDonor(email);
        Assert.False(await donors.ShouldShowAdsAsync(email, "pc-1", "WinUI"));
    }

    [Fact]
    public async Task DonorServiceWithNothingListeningFailsTheRegistrationAndShowsAds()
    {
        // Nothing listens on this free port, so the registration fails and ads are shown.
        Environment.SetEnvironmentVariable("TIXVIEW_DONOR_API", $"http://127.0.0.1:{TestApp.FreePort()}/ApiDb");
        var donors = new DonorService();

        Assert.False(await donors.RegisterDeviceAsync("ana@correo.es", "pc-1", "WinUI"));
        Assert.True(await donors.ShouldShowAdsAsync("ana@correo.es", "pc-1", "WinUI"));
    }

    [Fact]
    public void DatabaseServiceKeepsDonorsAndDevices()
    {
        // A new address each run, so data from earlier runs cannot make it a donor already.
        var email = $"{Guid.NewGuid():N}@correo.es";
        Assert.False(DatabaseService.IsDonor(email));
        DatabaseService.RegisterDonor(email);
        Assert.True(DatabaseService.IsDonor(email));

        DatabaseService.RegisterDevice(email, "movil");
        Assert.True(DatabaseService.IsDeviceRegistered(email, "movil"));
        Assert.False(DatabaseService.IsDeviceRegistered(email, "tableta"));
    }

    [Fact]
    public void TranslateGivesTheResourceTextOrTheKey()
    {
        var translation = new TranslationService();

        Assert.Equal("Seguridad", translation.Translate("Security"));
        // A key that has no resource comes back as it is.
        Assert.Equal("SinTraducir", translation.Translate("SinTraducir"));
    }

    [Fact]
    public async Task PdfRendererEmbedsTheSavedPdfOnWinUI()
    {
        TestApp.NewData();
        var pdf = Path.Combine(FileSystem.AppDataDirectory, "factura.pdf");
        File.WriteAllBytes(pdf, MailServer.Pdf);
        var renderer = new PdfRendererService();

        var source = Assert.IsType<HtmlWebViewSource>(await renderer.RenderPdfAsync(pdf));
        Assert.Contains($"data:application/pdf;base64,{Convert.ToBase64String(MailServer.Pdf)}", source.Html);
        // A missing file throws instead of giving a source.
        await Assert.ThrowsAsync<FileNotFoundException>(() => renderer.RenderPdfAsync(pdf + ".no"));
    }
}
