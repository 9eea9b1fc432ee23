/*
 * Drives the account settings form on a fresh data folder for each test, by typing and tapping
 * through the Host. After each step the test checks both the screen and what ConfigService has
 * stored.
 */
namespace TixView.Tests;

public class SettingsTests
{
    /// <summary>
    /// Splitting on the text gives one more piece than there are matches. For example, "x]
    /// Ana\ny" splits into two pieces, which counts as one.
    /// </summary>
    private static int Count(string screen, string text) => screen.Split(text).Length - 1;

    private static string NewAccount(Host host, string name)
    {
        host.Tap("Configuraciones");
        return host.Type("Nombre de la configuración", name);
    }

    [Fact]
    public void AccountIsCreatedEditedAndDeletedFromTheForm()
    {
        var host = TestApp.Start(TestApp.NewData());

        NewAccount(host, "Ana");
        host.Type("imap.dominio.com", "mail.uno.es");
        var screen = host.Tap("Guardar");
        Assert.Contains("]     Ana\n", screen);
        Assert.Equal("mail.uno.es", ConfigService.LoadAllConfigs().Single().Server);
        Assert.Contains("botón: Ana", host.Tap("Bienvenida"));

        Assert.Contains("texto (Nombre de la configuración): Ana", host.Tap("    Ana"));
        host.Type("imap.dominio.com", "mail.dos.es");
        screen = host.Tap("Guardar");
        // Editing replaces the row rather than adding a second one.
        Assert.Equal(1, Count(screen, "]     Ana\n"));
        Assert.Equal("mail.dos.es", ConfigService.LoadAllConfigs().Single().Server);

        screen = host.Tap("Eliminar");
        Assert.False(ConfigService.AnyConfig());
        Assert.Equal(0, Count(screen, "    Ana"));
    }

    [Fact]
    public void DefaultAccountOpensTheWelcomeViewer()
    {
        var host = TestApp.Start(TestApp.NewData());

        var form = NewAccount(host, "Ana");
        // The default switch is taken to be the last switch line of the form. Its id lies between
        // the first character and ']', so "[7] interruptor" gives "7".
        var defaultSwitch = form.Split('\n').Last(line => line.Contains("interruptor"));
        host.Do($"toggle {defaultSwitch[1..defaultSwitch.IndexOf(']')]}");
        host.Tap("Guardar");
        Assert.True(ConfigService.DefaultConfig?.IsDefault);

        var screen = host.Tap("Bienvenida");
        Assert.Contains("Últimos tickets de: Ana", screen);
        Assert.Contains("botón: Ana", host.Tap("Cambiar configuración"));
    }

    [Fact]
    public void EmptyNameIsRefused()
    {
        var host = TestApp.Start(TestApp.NewData());

        // A name of a single space is refused.
        NewAccount(host, " ");
        host.Tap("Guardar");

        Assert.Contains("Configuración: Indica un nombre para la configuración.", host.Alerts);
        Assert.False(ConfigService.AnyConfig());
    }
}
