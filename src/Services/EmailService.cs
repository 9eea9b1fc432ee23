/*
 * Reads ticket or invoice emails from one mail account over POP3 or IMAP, ten per page and newest
 * first, and saves a message's first PDF attachment to app storage. All state is static: one
 * shared client per protocol, the serialized account those clients belong to, and caches of UID
 * lists, IMAP summaries and full POP3 messages. GetEmailsPageAsync drives the flow: when the
 * serialized config differs from the last one it closes both clients and clears the caches, then
 * connects on demand. DescargarPdfAdjuntoAsync and GetFullMessageAsync rely on an earlier page
 * call, because POP3 attachments come only from messages it cached and IMAP fetches need its
 * client still connected.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using System.Net.Security;
using System.Collections.Concurrent;
using TixView.Models;

namespace TixView.Services
{
    public class EmailService
    {
        /// <summary>
        /// Newest-first UIDs that match the IMAP search. The list is filled only while it is empty
        /// and then reused for every later page, so mail that arrives afterwards is not listed
        /// until ResetCache clears it.
        /// </summary>
        private static List<UniqueId> _todosLosUIDs = new();

        // -----------------------------
        // Clientes compartidos y caches
        // -----------------------------
        private static ImapClient? _imapClient;
        private static Pop3Client? _pop3Client;
        // La cuenta (sus datos serializados) para la que están abiertos los clientes
        private static string? _cuentaActual;

        // Caches
        private static readonly ConcurrentDictionary<UniqueId, IMessageSummary> _cacheSummariesIMAP
            = new ConcurrentDictionary<UniqueId, IMessageSummary>();

        /// <summary>
        /// The server's POP3 UID list in server order. A UID's position in this list is also the
        /// message index passed to GetMessageAsync.
        /// </summary>
        private static List<string> _pop3Uids = new();
        /// <summary>
        /// Full POP3 messages keyed by UID, so later pages and PDF downloads skip a second
        /// download. Only ResetCache empties it.
        /// </summary>
        private static readonly Dictionary<string, MimeMessage> _cacheMensajesPop3
            = new Dictionary<string, MimeMessage>();
        private static int _pop3Count = -1;
        /// <summary>
        /// Page n covers positions n*10 through n*10+9 of the newest-first list, so page 2 covers
        /// positions 20 to 29.
        /// </summary>
        private const int PageSize = 10;

        // Control de concurrencia para comandos IMAP
        private static readonly SemaphoreSlim _imapCmdLock = new SemaphoreSlim(1, 1);

        // -----------------------------
        // Métodos privados de construcción de clientes
        // -----------------------------
        private static RemoteCertificateValidationCallback BuildCertValidator(EmailConfig config)
        {
            // Accepts a clean certificate. Accepts a name mismatch alone only when the account
            // sets CertificateNameNotMatch. Accepts chain errors only when every chain status is
            // RevocationStatusUnknown and the name either matches or the account allows a
            // mismatch. Everything else is rejected.
            return (sender, certificate, chain, sslPolicyErrors) =>
            {
                if (sslPolicyErrors == SslPolicyErrors.None)
                    return true;

                // The equality test matches the mismatch flag on its own; a mismatch combined with
                // chain errors falls through to the next check.
                if (config.CertificateNameNotMatch &&
                    sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch)
                    return true;

                // Si no puede comprobar estado de revocación → sí aceptamos, si el nombre coincide o la cuenta lo permite
                if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0 &&
                    (config.CertificateNameNotMatch || (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0))
                {
                    if (chain?.ChainStatus != null && chain.ChainStatus.Length > 0)
                    {
                        // A single other status, such as an untrusted root, makes All false. An
                        // empty ChainStatus never reaches this line, so chain errors that come
                        // with no status details are rejected.
                        bool onlyRevocationUnknown = chain.ChainStatus
                            .All(s => s.Status == System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.RevocationStatusUnknown);

                        if (onlyRevocationUnknown)
                            return true;
                    }
                }

                return false;
            };
        }


        /// <summary>
        /// Returns the shared client while it is connected, without looking at config. Account
        /// changes are handled by GetEmailsPageAsync, which closes the clients first. The validator
        /// must be set before ConnectAsync because the TLS handshake happens there.
        /// </summary>
        private static async Task<ImapClient> GetOrCreateImapClientAsync(EmailConfig config)
        {
            if (_imapClient != null && _imapClient.IsConnected)
                return _imapClient;

            _imapClient?.Dispose();
            _imapClient = new ImapClient();
            _imapClient.ServerCertificateValidationCallback = BuildCertValidator(config);

            // UseSSL selects implicit TLS. Otherwise STARTTLS is used only if the server offers
            // it, and the session may stay unencrypted.
            await _imapClient.ConnectAsync(
                config.Server,
                config.Port,
                config.UseSSL ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable
            );

            // With IsOAuth the token goes through the XOAUTH2 SASL mechanism in place of a
            // password.
            if (config.IsOAuth)
            {
                var oauth2 = new SaslMechanismOAuth2(config.Email, config.OAuthToken);
                await _imapClient.AuthenticateAsync(oauth2);
            }
            else
            {
                await _imapClient.AuthenticateAsync(config.Email, config.Password);
            }

            return _imapClient;
        }

        private static async Task<Pop3Client> GetOrCreatePop3ClientAsync(EmailConfig config)
        {
            if (_pop3Client != null && _pop3Client.IsConnected)
                return _pop3Client;

            _pop3Client?.Dispose();
            _pop3Client = new Pop3Client();
            _pop3Client.ServerCertificateValidationCallback = BuildCertValidator(config);

            // Unlike IMAP, POP3 without UseSSL stays plain. With UseSSL, port 110 upgrades through
            // STARTTLS instead of implicit TLS: port 995 gets SslOnConnect, while port 110 gets
            // StartTls.
            var secureOption = config.UseSSL ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None;
            if (config.UseSSL && config.Port == 110)
                secureOption = SecureSocketOptions.StartTls;

            await _pop3Client.ConnectAsync(config.Server, config.Port, secureOption);

            if (config.IsOAuth)
            {
                var oauth2 = new SaslMechanismOAuth2(config.Email, config.OAuthToken);
                await _pop3Client.AuthenticateAsync(oauth2);
            }
            else
            {
                await _pop3Client.AuthenticateAsync(config.Email, config.Password);
            }

            return _pop3Client;
        }

        // -----------------------------
        // Liberar recursos y reset de caches
        // -----------------------------
        public static void ResetCache()
        {
            // Clears only the listings and caches. The clients and _cuentaActual stay, so the next
            // page call searches or lists again over the same connections.
            _todosLosUIDs.Clear();
            _cacheSummariesIMAP.Clear();
            _pop3Uids.Clear();
            _cacheMensajesPop3.Clear();
            _pop3Count = -1;
        }

        public static async Task CerrarConexionesAsync()
        {
            // Any disconnect error is swallowed, so each client is still disposed and nulled
            // before the caches are reset. _cuentaActual is left for the caller to update.
            try
            {
                if (_imapClient != null)
                {
                    if (_imapClient.IsConnected)
                    {
                        try { await _imapClient.DisconnectAsync(true); } catch { }
                    }
                    _imapClient.Dispose();
                    _imapClient = null;
                }

                if (_pop3Client != null)
                {
                    if (_pop3Client.IsConnected)
                    {
                        try { await _pop3Client.DisconnectAsync(true); } catch { }
                    }
                    _pop3Client.Dispose();
                    _pop3Client = null;
                }

                ResetCache();
            }
            catch (Exception)
            {
            }
        }


        // --------------------------------------------------------
        // Obtener último email (solo primera página)
        // --------------------------------------------------------
        public static async Task<TicketFacturaInfo?> GetLastTicketAsync(EmailConfig config)
        {
            try
            {
                // Clearing first forces a fresh IMAP search or POP3 listing, so the newest message
                // is found. Any failure yields null instead of an exception.
                ResetCache();
                var emails = await GetEmailsPageAsync(config, 0);
                // The first item of page 0 is the newest message. An empty mailbox gives null.
                return emails?.FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// pageIndex is zero-based, and a page past the end returns an empty list. Errors,
        /// including NotSupportedException for an empty or unknown protocol, reach the caller.
        /// </summary>
        public static async Task<List<TicketFacturaInfo>> GetEmailsPageAsync(EmailConfig config, int pageIndex)
        {
            var emails = new List<TicketFacturaInfo>();
            try
            {
                // Los clientes y las caches son de una sola cuenta: otra cuenta los cierra antes
                var cuenta = System.Text.Json.JsonSerializer.Serialize(config);
                // The whole config is compared. A change to any serialized field, such as a filter
                // or a refreshed OAuth token, counts as another account and forces a reconnect
                // with empty caches.
                if (cuenta != _cuentaActual)
                {
                    await CerrarConexionesAsync();
                    _cuentaActual = cuenta;
                }

                // -----------------------
                // POP3
                // -----------------------
                if (!string.IsNullOrEmpty(config.Protocol) &&
                    config.Protocol.Equals("POP3", StringComparison.OrdinalIgnoreCase))
                {
                    var client = await GetOrCreatePop3ClientAsync(config);

                    IList<string> uids = await client.GetMessageUidsAsync();
                    var totalCount = uids.Count;
                    // An empty mailbox returns before the caches are touched.
                    if (totalCount == 0) return emails;

                    // The list is replaced only when the server's sequence changes. Cached
                    // messages stay usable across the change because they are keyed by UID, not by
                    // position.
                    if (!_pop3Uids.SequenceEqual(uids))
                    {
                        _pop3Uids = uids.ToList();
                        _pop3Count = totalCount;
                    }

                    // The reversal puts the last-listed UID first. With 25 UIDs, page 2 skips 20
                    // and takes the 5 UIDs the server listed first.
                    var reversedUids = _pop3Uids.AsEnumerable().Reverse().ToList();
                    int skip = pageIndex * PageSize;
                    var pageUids = reversedUids.Skip(skip).Take(PageSize).ToList();

                    foreach (var uid in pageUids)
                    {
                        if (!_cacheMensajesPop3.TryGetValue(uid, out var msg))
                        {
                            // If the UID's position falls outside client.Count, the UID is skipped
                            // rather than requested.
                            int indexInResult = _pop3Uids.IndexOf(uid);
                            if (indexInResult < 0 || indexInResult >= client.Count)
                                continue;

                            msg = await client.GetMessageAsync(indexInResult);
                            _cacheMensajesPop3[uid] = msg;
                        }

                        // The PDF is chosen by file name ending in .pdf, in any case, and not by
                        // content type. Only the first match counts.
                        var pdf = msg.Attachments.OfType<MimePart>()
                                    .FirstOrDefault(att => att.FileName?.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) == true);

                        var pdfInfo = pdf != null ? $"Adjunto: {pdf.FileName}" : "Mensaje en cuerpo de correo";

                        emails.Add(new TicketFacturaInfo
                        {
                            Pop3Uid = uid,
                            Subject = msg.Subject,
                            From = msg.From.ToString(),
                            Fecha = msg.Date.DateTime,
                            PdfInfo = pdfInfo,
                            Body = msg.TextBody, // texto plano
                            HtmlBody = msg.HtmlBody ?? $"<pre>{System.Net.WebUtility.HtmlEncode(msg.TextBody)}</pre>" // para WebView
                        });
                    }

                    return emails;
                }

                // -----------------------
                // IMAP
                // -----------------------
                if (!string.IsNullOrEmpty(config.Protocol) &&
                    config.Protocol.Equals("IMAP", StringComparison.OrdinalIgnoreCase))
                {
                    var client = await GetOrCreateImapClientAsync(config);
                    var inbox = client.Inbox;

                    // The lock is taken after connecting and covers opening, searching and
                    // fetching, so these commands never interleave with GetFullMessageAsync on the
                    // same client.
                    await _imapCmdLock.WaitAsync();
                    try
                    {
                        if (!inbox.IsOpen)
                            await inbox.OpenAsync(FolderAccess.ReadOnly);

                        // The From and Subject filters are combined with AND. Sorting by numeric
                        // UID in descending order treats higher UIDs as newer.
                        if (_todosLosUIDs.Count == 0)
                        {
                            var searchQuery = SearchQuery.All;
                            if (!string.IsNullOrWhiteSpace(config.FromFilter))
                                searchQuery = searchQuery.And(SearchQuery.FromContains(config.FromFilter));
                            if (!string.IsNullOrWhiteSpace(config.SubjectFilter))
                                searchQuery = searchQuery.And(SearchQuery.SubjectContains(config.SubjectFilter));

                            _todosLosUIDs = (await inbox.SearchAsync(searchQuery))
                                .OrderByDescending(id => id.Id)
                                .ToList();
                        }

                        int skip = pageIndex * PageSize;
                        var pageUids = _todosLosUIDs.Skip(skip).Take(PageSize).ToList();

                        // FETCH IMAP
                        var summaries = await inbox.FetchAsync(
                            pageUids,
                            MessageSummaryItems.Envelope |
                            MessageSummaryItems.BodyStructure |
                            MessageSummaryItems.UniqueId
                        );


                        // FETCH responde en orden de UID: del más nuevo al más viejo, como se pidieron
                        foreach (var summary in summaries.OrderByDescending(s => s.UniqueId))
                        {
                            _cacheSummariesIMAP[summary.UniqueId] = summary;
                            // Fetching BodyStructure lets the PDF check read part file names
                            // without downloading the message bodies.
                            var pdf = summary.BodyParts.OfType<BodyPartBasic>()
                                .FirstOrDefault(b => b.FileName?.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) == true);

                            var pdfInfo = pdf != null ? $"Adjunto: {pdf.FileName}" : "Mensaje en cuerpo de correo";

                            // IMAP items carry only envelope data and leave Body and HtmlBody
                            // unset. Full content comes later from GetFullMessageAsync by UID.
                            emails.Add(new TicketFacturaInfo
                            {
                                Uid = summary.UniqueId,
                                Subject = summary.Envelope.Subject,
                                From = summary.Envelope.From.ToString(),
                                Fecha = summary.Envelope.Date?.DateTime ?? DateTime.MinValue,
                                PdfInfo = pdfInfo
                            });
                        }

                        return emails;
                    }
                    finally
                    {
                        // Releasing in finally keeps a failed command from holding the semaphore,
                        // which would block every later IMAP call.
                        _imapCmdLock.Release();
                    }
                }

                // Reached when Protocol is empty or names neither POP3 nor IMAP.
                throw new NotSupportedException($"Protocolo {config.Protocol} no soportado.");
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static async Task<string?> DescargarPdfAdjuntoAsync(UniqueId uid, string? pop3Uid = null)
        {
            try
            {
                MimeMessage? message;
                if (pop3Uid != null)
                {
                    // POP3: el mensaje completo ya está en la cache de GetEmailsPageAsync
                    if (!_cacheMensajesPop3.TryGetValue(pop3Uid, out message))
                        return null;
                }
                else
                {
                    // IMAP: el mensaje completo del cliente IMAP compartido
                    message = await GetFullMessageAsync(uid);
                    if (message == null)
                        return null;
                }
                var pdf = message.Attachments
                                 .OfType<MimePart>()
                                 .FirstOrDefault(a => a.FileName?.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) == true);

                if (pdf == null)
                    return null;

                // Decoding removes the transfer encoding, such as base64. The stream is rewound
                // before it is copied to the file.
                using var stream = new MemoryStream();
                await pdf.Content.DecodeToAsync(stream);
                stream.Position = 0;

                // GetFileName drops any directory parts of the attachment name. The GUID prefix
                // keeps repeated downloads from overwriting each other.
                var fileName = Path.GetFileName(pdf.FileName);
                var path = Path.Combine(FileSystem.AppDataDirectory, $"{Guid.NewGuid()}_{fileName}");
                using var fs = File.Create(path);
                stream.CopyTo(fs);

                return $"file://{path}";
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Obtener mensaje completo (para WebView)
        public static async Task<MimeMessage?> GetFullMessageAsync(UniqueId uid)
        {
            // There is no config here to reconnect with, so this returns null unless a page call
            // left the IMAP client connected.
            if (_imapClient == null || !_imapClient.IsConnected)
                return null;

            var inbox = _imapClient.Inbox;
            await _imapCmdLock.WaitAsync();
            try
            {
                if (!inbox.IsOpen)
                    await inbox.OpenAsync(FolderAccess.ReadOnly);

                return await inbox.GetMessageAsync(uid);
            }
            finally
            {
                _imapCmdLock.Release();
            }
        }
    }
}
