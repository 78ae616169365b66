/*
 * Connects to an IMAP server using settings read through ISettingProvider, then either copies
 * matching messages into the application's message store or lists folder paths. FetchAsync
 * searches the chosen folder and builds an EmailMessage for each UID. It writes each attachment's
 * decoded bytes to the attachment blob container under a fresh GUID-based name, saves the message,
 * publishes a FetchEmailMessageEto carrying its Id, and can flag the message Seen on the server.
 * Both public methods get a connected, authenticated client from BuildClientAsync and disconnect
 * it before disposal. ConfigureClient is the overridable step that connects, logs in and sends the
 * client identification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Settings;
using Microsoft.Extensions.Logging;
using System.IO;
using Volo.Abp.BlobStoring;
using Volo.Abp.Guids;
using Volo.Abp.EventBus.Distributed;

namespace IxvoLio.Abp.EmailFetching.MailKit
{
    /// <summary>
    /// Registered as transient, so each resolution gets its own instance; nothing is kept between
    /// calls beyond the injected services.
    /// </summary>
    public class EmailFetcher : IEmailFetcher, ITransientDependency
    {
        private readonly ILogger<EmailFetcher> _logger;
        private readonly IEmailMessageStore _messageStore;
        private readonly ISettingProvider _settingProvider;
        private readonly IGuidGenerator _guidGenerator;
        private readonly IDistributedEventBus _distributedEventBus;
        private readonly IBlobContainer<AttachmentContainer> _blobContainer;

        public EmailFetcher(ILogger<EmailFetcher> logger
            , IEmailMessageStore messageStore
            , ISettingProvider settingProvider
            , IGuidGenerator guidGenerator
            , IDistributedEventBus distributedEventBus
            , IBlobContainer<AttachmentContainer> blobContainer)
        {
            _logger = logger;
            _messageStore = messageStore;
            _settingProvider = settingProvider;
            _guidGenerator = guidGenerator;
            _distributedEventBus = distributedEventBus;
            _blobContainer = blobContainer;
        }

        public async Task FetchAsync()
        {
            // The using block disposes the client even when a later step throws; the explicit
            // DisconnectAsync at the end runs only on success.
            using (var client = await BuildClientAsync().ConfigureAwait(false))
            {
                // The login user name is copied onto every saved message as its Account.
                var account = await _settingProvider.GetOrNullAsync("IxvoLio.Abp.EmailFetching.Imap.UserName").ConfigureAwait(false);
                var folder = await _settingProvider.GetOrNullAsync("IxvoLio.Abp.EmailFetching.Imap.DefaultFolder").ConfigureAwait(false);
                bool flagSeen = await _settingProvider.IsTrueAsync("IxvoLio.Abp.EmailFetching.Imap.FlagSeen").ConfigureAwait(false);
                var inbox = client.Inbox;
                // A null, empty or whitespace folder setting falls back to the INBOX.
                if (!folder.IsNullOrWhiteSpace())
                {
                    inbox = await client.GetFolderAsync(folder).ConfigureAwait(false);
                }
                // Write access is needed only for the StoreAsync at the end of the loop, which
                // runs under the same flagSeen condition.
                await inbox.OpenAsync(flagSeen ? FolderAccess.ReadWrite : FolderAccess.ReadOnly).ConfigureAwait(false);
                var notSeen = await _settingProvider.IsTrueAsync("IxvoLio.Abp.EmailFetching.Imap.SearchNotSeen").ConfigureAwait(false);
                var search = notSeen ? SearchQuery.NotSeen : SearchQuery.All;
                var searchDays = await _settingProvider.GetOrNullAsync("IxvoLio.Abp.EmailFetching.Imap.SearchDays").ConfigureAwait(false);
                // A missing SearchDays setting gives 0; zero or negative values leave the search
                // without a date limit.
                var days = searchDays.IsNullOrWhiteSpace() ? 0 : searchDays.To<int>();
                if (days > 0)
                {
                    // With SearchDays 7 and a run on the 10th, the query also requires delivery
                    // after the 3rd; DateTime.Now uses this machine's local clock.
                    search = search.And(SearchQuery.DeliveredAfter(DateTime.Now.AddDays(-days)));
                }
                var uids = await inbox.SearchAsync(search).ConfigureAwait(false);
                // Each UID is handled completely (fetch, attachments, store, event, flag) before
                // the next, so an exception stops the loop with earlier messages saved and later
                // ones untouched.
                foreach (var uid in uids)
                {
                    var message = await inbox.GetMessageAsync(uid).ConfigureAwait(false);
                    _logger.LogDebug("Fetch Message {Subject}", message.Subject);
                    // Uid keeps only the numeric part of the UniqueId, Date is converted to local
                    // time, address lists become JSON strings via ToStandardMailAddress, and
                    // HtmlBody is the only body copied.
                    var model = new EmailMessage(_guidGenerator.Create())
                    {
                        Subject = message.Subject,
                        Account = account,
                        Uid = uid.Id,
                        MessageId = message.MessageId,
                        Date = message.Date.LocalDateTime,
                        HtmlBody = message.HtmlBody,
                        From = message.From.ToStandardMailAddress(),
                        To = message.To.ToStandardMailAddress(),
                        Cc = message.Cc.ToStandardMailAddress(),
                    };
                    foreach (var attachment in message.Attachments)
                    {
                        // Only MimePart attachments are stored; other attachment entities, such as
                        // attached messages, are skipped.
                        if (attachment is MimeKit.MimePart part)
                        {
                            var fileName = part.FileName;
                            var extension = Path.GetExtension(fileName);
                            // The blob name is a new GUID plus the original extension, so
                            // report.pdf becomes "<guid>.pdf" and equal file names never collide;
                            // a null FileName or a name with no extension yields a bare GUID.
                            var path = _guidGenerator.Create().ToString() + extension;
                            model.Attachments.Add(new EmailMessageAttachment
                            {
                                FileName = fileName,
                                MimeType = part.ContentType.MimeType,
                                FilePath = path
                            });
                            // The decoded content, with base64 or quoted-printable encoding
                            // undone, is buffered whole in memory before upload.
                            using var stream = new MemoryStream();
                            await part.Content.DecodeToAsync(stream).ConfigureAwait(false);
                            stream.Flush();
                            stream.Position = 0;
                            await _blobContainer.SaveAsync(path, stream.ToArray()).ConfigureAwait(false);
                        }
                    }
                    // The message is saved after all its attachment blobs, and the event is
                    // published only after that save, so handlers receiving the Id find the stored
                    // record.
                    await _messageStore.SaveAsync(model).ConfigureAwait(false);
                    await _distributedEventBus.PublishAsync(new FetchEmailMessageEto
                    {
                        Id = model.Id
                    }).ConfigureAwait(false);
                    // Flagging comes last, so a message whose processing failed stays unseen and
                    // can match again on a later NotSeen search.
                    if (flagSeen)
                    {
                        // Silent suppresses the server's untagged FETCH response for this flag
                        // change.
                        await inbox.StoreAsync(uid, new StoreFlagsRequest(StoreAction.Add, MessageFlags.Seen) { Silent = true }).ConfigureAwait(false);
                    }
                }
                // Passing true sends LOGOUT before the connection closes.
                await client.DisconnectAsync(true).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns full names of folders in the first personal namespace only; a server that
        /// reports none yields an empty list.
        /// </summary>
        public async Task<IEnumerable<string>> GetAllFolderPathsAsync()
        {
            var list = new List<string>();
            using (var client = await BuildClientAsync().ConfigureAwait(false))
            {
                var namespaces = client.PersonalNamespaces;
                if (namespaces.Count > 0)
                {
                    var folders = await client.GetFoldersAsync(namespaces[0]).ConfigureAwait(false);
                    list.AddRange(folders.Select(p => p.FullName));
                }
                await client.DisconnectAsync(true).ConfigureAwait(false);
                return list;
            }
        }

        /// <summary>
        /// Returns a connected, authenticated client that the caller must dispose; if configuration
        /// fails, the client is disposed here and the exception rethrown, so no connection is left
        /// open.
        /// </summary>
        private async Task<ImapClient> BuildClientAsync()
        {
            ImapClient client = new ImapClient();
            try
            {
                await ConfigureClient(client).ConfigureAwait(false);
                return client;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Virtual so subclasses can change how the client connects or authenticates;
        /// BuildClientAsync calls it once per new client.
        /// </summary>
        protected virtual async Task ConfigureClient(ImapClient client)
        {
            string host = await _settingProvider.GetOrNullAsync("IxvoLio.Abp.EmailFetching.Imap.Host").ConfigureAwait(false);
            var port = (await _settingProvider.GetOrNullAsync("IxvoLio.Abp.EmailFetching.Imap.Port").ConfigureAwait(false)).To<int>();
            var ssl = await _settingProvider.IsTrueAsync("IxvoLio.Abp.EmailFetching.Imap.EnableSsl").ConfigureAwait(false);
            string userName = await _settingProvider.GetOrNullAsync("IxvoLio.Abp.EmailFetching.Imap.UserName").ConfigureAwait(false);
            string pwd = await _settingProvider.GetOrNullAsync("IxvoLio.Abp.EmailFetching.Imap.Password").ConfigureAwait(false);
            // EnableSsl selects TLS from the first byte (SslOnConnect, commonly port 993);
            // otherwise STARTTLS is used only if the server offers it, and the session stays
            // plaintext if not.
            await client.ConnectAsync(host, port, ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable).ConfigureAwait(false);
            await client.AuthenticateAsync(userName, pwd).ConfigureAwait(false);
            await client.IdentifyAsync(new ImapImplementation
            {
                Name = name,
                Version = version
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Name and version sent to the server through the IMAP ID command.
        /// </summary>
        private const string name = "IxvoLio.Abp.EmailFetching.MailKit";
        private const string version = "1.0.0";
    }
}
