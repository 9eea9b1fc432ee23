/*
 * Drives the whole app through TestApp and reads each screen as text: the menu entries first, then
 * the shown page under its "== Title ==" heading. Accounts are saved through ConfigService before
 * TestApp.Start, so the app finds them on launch. The tests cover the startup menu and cache
 * cleanup, both states of the welcome page, flyout navigation, and the exit confirmation in a
 * separate process. They also cover ConfigService's rules for names and defaults and the stored
 * date filter.
 */
using System.Diagnostics;

namespace TixView.Tests;

public class AppTests
{
    [Fact]
    public void StartListsTheSavedAccountsAndCleansOldImages()
    {
        var dir = TestApp.NewData();
        ConfigService.SaveConfig(new EmailConfig { Name = "Ana" });
        var oldImage = Path.Combine(FileSystem.CacheDirectory, "pagina_1.png");
        File.WriteAllBytes(oldImage, [1]);

        var screen = TestApp.Start(dir).Screen();

        // Only the text before the welcome heading is checked, so each entry must come from the
        // menu. The leading spaces of "    Ana" are part of the expected text.
        var menu = screen[..screen.IndexOf("== Bienvenida ==")];
        foreach (var entry in new[] { "Bienvenida", "Configuraciones", "    Ana", "Tickets y facturas", "Seguridad", "Acerca de ...", "botón: Salir" })
            Assert.Contains($"] {entry}\n", menu);
        // The PNG written before startup must be gone once the app has started.
        Assert.False(File.Exists(oldImage));
    }

    [Fact]
    public void WelcomeWithoutAccountsLeadsToSettings()
    {
        var host = TestApp.Start(TestApp.NewData());

        Assert.Contains("Bienvenido. Accede a Seguridad", host.Screen());
        Assert.Contains("== Configuraciones ==", host.Tap("Ir a configuración"));
    }

    [Fact]
    public void WelcomeAccountButtonOpensThatAccountsTickets()
    {
        var dir = TestApp.NewData();
        ConfigService.SaveConfig(new EmailConfig { Name = "Ana" });
        ConfigService.SaveConfig(new EmailConfig { Name = "Ben" });
        var host = TestApp.Start(dir);

        Assert.Contains("Selecciona una configuración", host.Screen());
        Assert.Contains("botón: Ana", host.Screen());
        Assert.Contains("== Tickets y facturas ==", host.Tap("botón: Ben"));
        // Tapping an account's button also makes that account the shared EmailSettings.
        Assert.Equal("Ben", AppStateService.EmailSettings.Name);
    }

    [Theory]
    [InlineData("Seguridad", "TixView se conecta a tu cuenta de correo")]
    [InlineData("Acerca de ...", "TixView reúne en un solo lugar")]
    public void FlyoutEntryOpensItsPage(string entry, string text)
    {
        var screen = TestApp.Start(TestApp.NewData()).Tap(entry);

        Assert.Contains($"== {entry} ==\n", screen);
        Assert.Contains(text, screen);
    }

    [Fact]
    public async Task SalirAsksAndEndsTheProgramOnlyOnSi()
    {
        // The test expects the program to exit, so it runs MauiHost.dll as a child process with
        // its own temporary data folder rather than inside the test process.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "MauiHost.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["TIXVIEW_DATA"] = Directory.CreateTempSubdirectory("tixview-").FullName }
        };
        using var program = Process.Start(start)!;
        var output = program.StandardOutput.ReadToEndAsync();

        // With no accounts, entry 6 is the Salir button: Bienvenida 1, Configuraciones 2, Tickets
        // y facturas 3, Seguridad 4, Acerca de ... 5. Any saved account would add an indented
        // entry and shift that number.
        program.StandardInput.WriteLine("tap 6");
        // Answering No keeps the program running, so the second tap shows the same question again,
        // and Sí then ends the program.
        program.StandardInput.WriteLine("No");
        program.StandardInput.WriteLine("tap 6");
        program.StandardInput.WriteLine("Sí");

        Assert.True(program.WaitForExit(60_000));
        Assert.Equal(0, program.ExitCode);
        // Splitting on the question gives one more piece than it has occurrences, so two alerts
        // give three pieces and a count of 2.
        Assert.Equal(2, (await output).Split("¿Estás seguro de querer salir de la aplicación?").Length - 1);
    }

    [Fact]
    public void ConfigServiceKeepsOneAccountPerNameAndOneDefault()
    {
        TestApp.NewData();
        List<string> Names() => ConfigService.LoadAllConfigs().Select(c => c.Name).ToList();
        Assert.False(ConfigService.AnyConfig());

        ConfigService.SaveConfig(new EmailConfig { Name = "Ana", Server = "uno", IsDefault = true });
        ConfigService.SaveConfig(new EmailConfig { Name = "Ben", IsDefault = true });
        ConfigService.SaveConfig(new EmailConfig { Name = "Ana", Server = "dos" });
        // Saving Ana again removes her old entry and appends the new one. The order becomes Ben
        // then Ana, and only the copy with Server "dos" remains.
        Assert.Equal(["Ben", "Ana"], Names());
        Assert.Equal("dos", ConfigService.LoadAllConfigs()[1].Server);
        // Ben stays the default: saving him as default cleared Ana's mark, and saving Ana again
        // without IsDefault does not touch Ben's.
        Assert.Equal("Ben", ConfigService.DefaultConfig?.Name);

        ConfigService.SetDefaultConfig("Ana");
        // SetDefaultConfig leaves exactly one account marked, while ClearDefaultConfig leaves
        // none, so DefaultConfig becomes null.
        Assert.Equal(["Ana"], ConfigService.LoadAllConfigs().Where(c => c.IsDefault).Select(c => c.Name));
        ConfigService.ClearDefaultConfig();
        Assert.Null(ConfigService.DefaultConfig);

        ConfigService.DeleteConfig("Ben");
        Assert.Equal(["Ana"], Names());
        Assert.True(ConfigService.AnyConfig());
        ConfigService.ClearAllConfigs();
        Assert.False(ConfigService.AnyConfig());
    }

    [Fact]
    public void DateFilterIsNoFilterUntilOneIsStored()
    {
        var dir = TestApp.NewData();
        // With no value stored yet, the getter returns "Sin filtro por fecha".
        Assert.Equal("Sin filtro por fecha", AppStateService.DateFilterSelected);

        AppStateService.DateFilterSelected = "Último año";
        // UsePlatform installs a new preferences object that reads preferences.json from the same
        // folder. The value therefore passes only if it was written to that file, not just kept in
        // memory.
        Host.UsePlatform(dir);

        Assert.Equal("Último año", AppStateService.DateFilterSelected);
    }
}
