/*
 * Checks how the app lists, pages, filters and opens ticket mails read from a mail server that the
 * whole class shares. Each test makes accounts with new, empty mailboxes, appends mails to them,
 * starts the app through TestApp and asserts on the text of its screen. Some tests also call
 * EmailService directly. Since the services are static, a test closes their connections before it
 * starts another app.
 */
namespace TixView.Tests;

public class MailTests(MailServer mail) : IClassFixture<MailServer>
{
    /// <summary>
    /// If second is missing, its IndexOf is -1, so the check is false. If first is at 10 and second
    /// at 40, it is true.
    /// </summary>
    private static bool Before(string screen, string first, string second)
        => screen.IndexOf(first) >= 0 && screen.IndexOf(first) < screen.IndexOf(second);

    [Fact]
    public void ImapListsPdfMailsNewestFirstWithTheAccountsFilters()
    {
        // Of the five mails, only enero and mayo pass both filters and carry a PDF: febrero fails
        // the sender filter, marzo fails the subject filter and abril has no attachment.
        var ana = mail.Account("Ana");
        ana.FromFilter = "tienda";
        ana.SubjectFilter = "Factura";
        mail.Append(ana,
            MailServer.Mail("Factura enero"),
            MailServer.Mail("Factura febrero", from: "otra@correo.es"),
            MailServer.Mail("Ticket marzo"),
            MailServer.Mail("Factura abril", pdf: false),
            MailServer.Mail("Factura mayo"));

        var screen = TestApp.OpenTickets(ana).Screen();

        // The screen is the failure message, so a failed check prints it.
        Assert.True(Before(screen, "Factura mayo", "Factura enero"), screen);
        Assert.Contains("Adjunto: Factura mayo.pdf", screen);
        foreach (var left in new[] { "Factura febrero", "Ticket marzo", "Factura abril" })
            Assert.DoesNotContain(left, screen);
    }

    [Fact]
    public void NextFollowsThePageTheServerGave()
    {
        var ana = mail.Account("Ana");
        // Twelve mails are appended, oldest first. The first page is expected to reach Factura 03,
        // which is the newest ten mails (the notice, then 11 down to 03). So the mail without an
        // attachment counts toward the page size, and 02 and 01 are left for the second page.
        mail.Append(ana, Enumerable.Range(1, 11).Select(n => MailServer.Mail($"Factura {n:00}"))
            .Append(MailServer.Mail("Aviso sin adjunto", pdf: false)).ToArray());
        var host = TestApp.OpenTickets(ana);

        var screen = host.Screen();
        Assert.Contains("Factura 03", screen);
        Assert.DoesNotContain("Factura 02", screen);
        Assert.Contains("botón: Siguiente ▶", screen);

        screen = host.Tap("Siguiente");
        Assert.Contains("Factura 01", screen);
        Assert.DoesNotContain("Factura 03", screen);
        // On the last page the button stays shown but disabled.
        Assert.Contains("botón (desactivado): Siguiente ▶", screen);

        Assert.Contains("Factura 11", host.Tap("Anterior"));
    }

    [Fact]
    public async Task DateFilterChoicesApplyAndTheChoiceOutlivesARestart()
    {
        var ana = mail.Account("Ana");
        // Dates of two years, six months and three days ago, so each date choice drops a different
        // mail.
        mail.Append(ana,
            MailServer.Mail("Factura vieja", date: DateTimeOffset.Now.AddYears(-2)),
            MailServer.Mail("Factura semestral", date: DateTimeOffset.Now.AddMonths(-6)),
            MailServer.Mail("Factura reciente", date: DateTimeOffset.Now.AddDays(-3)));
        var host = TestApp.OpenTickets(ana);
        // Finds the list on the screen, then sends a pick command with its id and the choice's
        // text.
        string Pick(string choice) => host.Do($"pick {host.Find("lista: ")} {choice}");

        var screen = Pick("Último año");
        Assert.DoesNotContain("Factura vieja", screen);
        Assert.Contains("Factura semestral", screen);
        screen = Pick("Último mes");
        Assert.DoesNotContain("Factura semestral", screen);
        Assert.Contains("Factura reciente", screen);
        Assert.Contains("Factura vieja", Pick("Sin filtro por fecha"));

        screen = Pick("Fecha personalizada");
        // A custom date with no date set yet matches nothing.
        Assert.Contains("No hay elementos que coincidan con el filtro de fecha.", screen);
        // Eight months ago keeps the six-month mail and drops the two-year one.
        screen = host.Do($"date {host.Find("fecha: ")} {DateTime.Now.AddMonths(-8):yyyy-MM-dd}");
        Assert.Contains("Factura semestral", screen);
        Assert.DoesNotContain("Factura vieja", screen);

        await EmailService.CerrarConexionesAsync();
        // The second app starts on the folder that holds the current app-data directory, so it
        // reads back the saved choice.
        var restarted = TestApp.Start(Path.GetDirectoryName(FileSystem.AppDataDirectory)!);
        screen = restarted.Tap("botón: Ana");
        Assert.Contains("lista: Fecha personalizada", screen);
        Assert.Contains("fecha: ", screen);
    }

    [Theory]
    [InlineData("IMAP")]
    [InlineData("POP3")]
    public void VerTicketShowsTheSavedPdfAndRestaurarVistaTheList(string protocol)
    {
        var ana = mail.Account("Ana", protocol);
        mail.Append(ana, MailServer.Mail("Factura luz"));
        var host = TestApp.OpenTickets(ana);

        host.Tap("Ver ticket");
        var screen = host.WaitFor("[visor]");
        // Single also asserts that exactly one saved file ends with this name.
        var saved = Directory.GetFiles(FileSystem.AppDataDirectory, "*_Factura luz.pdf").Single();
        Assert.Equal(MailServer.Pdf, File.ReadAllBytes(saved));
        Assert.Contains("[visor] file:///" + saved, screen);
        Assert.DoesNotContain("Ver ticket", screen);

        screen = host.Tap("Restaurar Vista");
        Assert.DoesNotContain("[visor]", screen);
        Assert.Contains("botón: Ver ticket", screen);
    }

    [Fact]
    public void Pop3ListsTheInbox()
    {
        var ben = mail.Account("Ben", "POP3");
        mail.Append(ben, MailServer.Mail("Factura agua"), MailServer.Mail("Ticket cena", pdf: false));

        var screen = TestApp.OpenTickets(ben).Screen();

        // The second mail appended comes first on the screen.
        Assert.True(Before(screen, "Ticket cena", "Factura agua"), screen);
        Assert.Contains("Mensaje en cuerpo de correo", screen);
        Assert.Contains("Adjunto: Factura agua.pdf", screen);
    }

    /// <summary>
    /// An attachment opens the saved file. A mail with no PDF, or with its PDF inline, is shown by
    /// its subject.
    /// </summary>
    [Theory]
    [InlineData(true, false, "[visor] file:///")]
    [InlineData(false, false, "[visor] Ticket cena")]
    [InlineData(true, true, "[visor] Ticket cena")]
    public void WelcomeViewerShowsTheDefaultAccountsNewestTicket(bool pdf, bool inline, string shown)
    {
        var ana = mail.Account("Ana");
        ana.IsDefault = true;
        mail.Append(ana, MailServer.Mail("Factura vieja"), MailServer.Mail("Ticket cena", pdf, inline: inline));
        // The new data folder comes first, so the default account is saved into it before the app
        // starts. No tap is needed, because the default account opens on its own.
        var dir = TestApp.NewData();
        ConfigService.SaveConfig(ana);

        var screen = TestApp.Start(dir).WaitFor("[visor]");

        Assert.Contains("Últimos tickets de: Ana", screen);
        Assert.Contains(shown, screen);
        Assert.DoesNotContain("Factura vieja", screen);
    }

    /// <summary>
    /// LongRunning asks for a thread of its own, and Unwrap returns the task that the call gives
    /// back.
    /// </summary>
    private static Task<T> OwnThread<T>(Func<Task<T>> call)
        => Task.Factory.StartNew(call, TaskCreationOptions.LongRunning).Unwrap();

    [Fact]
    public async Task GetLastTicketThenCerrarConexiones()
    {
        var ana = mail.Account("Ana");
        mail.Append(ana, MailServer.Mail("Factura vieja"), MailServer.Mail("Factura nueva"));
        TestApp.NewData();

        var last = await EmailService.GetLastTicketAsync(ana);
        Assert.Equal("Factura nueva", last?.Subject);
        Assert.NotNull(await EmailService.GetFullMessageAsync(last!.Uid));

        // A PDF or a whole mail asked for from another thread while a page is being fetched
        // waits for that page; the calls race, so they are made a few times.
        for (var i = 0; i < 10; i++)
        {
            // Clears the cache each time, so every round fetches the page again.
            EmailService.ResetCache();
            var page = OwnThread(() => EmailService.GetEmailsPageAsync(ana, 0));
            var pdf = OwnThread(() => EmailService.DescargarPdfAdjuntoAsync(last.Uid));
            var full = OwnThread(() => EmailService.GetFullMessageAsync(last.Uid));
            Assert.Equal(2, (await page).Count);
            Assert.NotNull(await pdf);
            Assert.Equal("Factura nueva", (await full)?.Subject);
        }

        await EmailService.CerrarConexionesAsync();
        // Once the connections are closed, the whole message comes back as null.
        Assert.Null(await EmailService.GetFullMessageAsync(last.Uid));
    }

    [Fact]
    public void WrongPasswordSaysTheMailsCouldNotBeLoaded()
    {
        var ana = mail.Account("Ana");
        // Nothing is appended here. The wrong password alone must make the load fail.
        ana.Password = "otra";

        var host = TestApp.OpenTickets(ana);

        Assert.Contains("No se pudieron cargar los correos.", host.Screen());
        Assert.Contains(host.Alerts, alert => alert.StartsWith("Error: No se pudieron cargar los correos."));
    }

    [Fact]
    public void ChangingAccountListsTheNewAccountsMailsFromTheFirstPage()
    {
        var ana = mail.Account("Ana");
        var ben = mail.Account("Ben");
        mail.Append(ana, Enumerable.Range(1, 11).Select(n => MailServer.Mail($"Factura de Ana {n:00}")).ToArray());
        mail.Append(ben, MailServer.Mail("Factura de Ben"));
        var host = TestApp.OpenTickets(ana, ben);
        // Eleven mails give the first account a second page, so the switch is checked from a later
        // page.
        Assert.Contains("Factura de Ana 01", host.Tap("Siguiente"));

        host.Tap("Bienvenida");
        var screen = host.Tap("botón: Ben");

        Assert.Contains("Factura de Ben", screen);
        Assert.DoesNotContain("Factura de Ana", screen);
        Assert.Empty(host.Alerts);
        // The server log shows a login as the second account's mailbox.
        Assert.Contains($"user=<{ben.Email}>", mail.Log);
    }
}
