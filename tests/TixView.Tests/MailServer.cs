/*
 * Runs a mail server for one test class and fills its mailboxes. The constructor runs the start
 * script with a new temporary folder and two free ports, and Dispose stops the server again.
 * Account builds settings for a new mailbox, Mail builds HTML messages with or without a PDF, and
 * Append stores them in an account's Inbox over IMAP.
 */
using System.Diagnostics;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace TixView.Tests;

/// <summary>The dovecot of stubs/mailserver, on free ports, for one test class.</summary>
public sealed class MailServer : IDisposable
{
    /// <summary>
    /// Passed to the start script as its first argument, and later read for dovecot.log and
    /// run/master.pid.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("tixview-mail-").FullName;
    /// <summary>
    /// FreePort has the system pick a loopback port, then releases it, so the port is free when
    /// read but is not held for the server.
    /// </summary>
    public int ImapPort { get; } = TestApp.FreePort();
    public int Pop3Port { get; } = TestApp.FreePort();

    public MailServer()
    {
        var script = Path.Combine(TestApp.Root(), "stubs", "mailserver", "start.sh");
        using var start = Process.Start("bash", [script, _dir, ImapPort.ToString(), Pop3Port.ToString()]);
        start.WaitForExit();
        // A failing start script fails the fixture, and with it every test in the class.
        Assert.Equal(0, start.ExitCode);
    }

    public string Log => File.ReadAllText(Path.Combine(_dir, "dovecot.log"));

    /// <summary>An account of a new, empty mailbox.</summary>
    public EmailConfig Account(string name, string protocol = "IMAP") => new()
    {
        Name = name,
        Email = $"{name.ToLowerInvariant()}{Guid.NewGuid():N}",
        Password = "tixview",
        Server = "127.0.0.1",
        Port = protocol == "IMAP" ? ImapPort : Pop3Port,
        Protocol = protocol,
        UseSSL = false
    };

    /// <summary>
    /// This always goes through IMAP with the fixed password, so POP3 accounts, and accounts whose
    /// Password was changed later, are filled the same way.
    /// </summary>
    public void Append(EmailConfig account, params MimeMessage[] mails)
    {
        using var client = new ImapClient();
        client.Connect("127.0.0.1", ImapPort, SecureSocketOptions.None);
        client.Authenticate(account.Email, "tixview");
        foreach (var mail in mails)
            client.Inbox.Append(new MailKit.AppendRequest(mail));
        client.Disconnect(true);
    }

    /// <summary>
    /// Tests compare saved files and base64 text against these exact bytes.
    /// </summary>
    public static readonly byte[] Pdf = "%PDF-1.4\n%ticket\n%%EOF\n"u8.ToArray();

    /// <summary>An HTML mail, with its PDF as an attachment, or shown inline as some mail programs send it.</summary>
    public static MimeMessage Mail(string subject, bool pdf = true, string from = "tienda@comercio.es", DateTimeOffset? date = null, bool inline = false)
    {
        var body = new BodyBuilder { HtmlBody = $"<p>{subject}</p>" };
        // With pdf false the mail has only its HTML body.
        if (pdf)
            body.Attachments.Add($"{subject}.pdf", Pdf, new ContentType("application", "pdf"))
                .ContentDisposition.Disposition = inline ? ContentDisposition.Inline : ContentDisposition.Attachment;
        var mail = new MimeMessage { Subject = subject, Date = date ?? DateTimeOffset.Now, Body = body.ToMessageBody() };
        mail.From.Add(MailboxAddress.Parse(from));
        mail.To.Add(MailboxAddress.Parse("yo@correo.es"));
        return mail;
    }

    /// <summary>
    /// Stops the server by killing the process id read from run/master.pid in the temporary folder.
    /// </summary>
    public void Dispose() => Process.Start("kill", File.ReadAllText(Path.Combine(_dir, "run", "master.pid")).Trim()).WaitForExit();
}
