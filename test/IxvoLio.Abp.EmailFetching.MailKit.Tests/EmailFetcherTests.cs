using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using Volo.Abp;
using Volo.Abp.EventBus.Distributed;
using Xunit;

namespace IxvoLio.Abp.EmailFetching.MailKit.Tests
{
    public class EmailFetcherTests : IDistributedEventHandler<FetchEmailMessageEto>, IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test logs in as a different user
        /// and gets separate mailboxes.
        /// </summary>
        private readonly string _user = "user" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Filled by the handler in publish order. StoredMessages and the order assertions depend
        /// on that order.
        /// </summary>
        private readonly List<Guid> _ids = new List<Guid>();
        private readonly IConfigurationRoot _configuration;
        private readonly IAbpApplicationWithInternalServiceProvider _application;
        private readonly IEmailFetcher _fetcher;

        public EmailFetcherTests()
        {
            _configuration = new ConfigurationBuilder().AddInMemoryCollection().Build();
            Set("Host", "127.0.0.1");
            Set("Port", "10143");
            Set("EnableSsl", "false");
            Set("UserName", _user);
            Set("Password", "secret");
            _application = AbpApplicationFactory.Create<AbpEmailFetchingMailKitModule>(options =>
            {
                // Replaces the application's IConfiguration with this root, so later Set calls are
                // seen by the fetcher.
                options.Services.ReplaceConfiguration(_configuration);
                // Registers this very instance, so events published during a fetch reach this
                // test's _ids.
                options.Services.AddSingleton<IDistributedEventHandler<FetchEmailMessageEto>>(this);
            });
            _application.Initialize();
            _fetcher = _application.ServiceProvider.GetRequiredService<IEmailFetcher>();
        }

        Task IDistributedEventHandler<FetchEmailMessageEto>.HandleEventAsync(FetchEmailMessageEto eventData)
        {
            _ids.Add(eventData.Id);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Shuts the application down. The messages and blobs folders written to disk stay in
            // place.
            _application.Dispose();
        }

        private void Set(string name, string value)
        {
            // Example: Set("Port", "10143") writes Settings:IxvoLio.Abp.EmailFetching.Imap.Port.
            _configuration["Settings:IxvoLio.Abp.EmailFetching.Imap." + name] = value;
        }

        private async Task<ImapClient> ConnectAsync()
        {
            var client = new ImapClient();
            // Uses the same host, port and no-TLS option as the settings, so the seeding client
            // reaches the server the fetcher uses.
            await client.ConnectAsync("127.0.0.1", 10143, SecureSocketOptions.None);
            await client.AuthenticateAsync(_user, "secret");
            return client;
        }

        private static MimeMessage Message(string subject, MimeEntity body)
        {
            // Bob's display name is null, and it is expected back as an empty "n" value.
            return new MimeMessage(new[] { new MailboxAddress("Ann", "ann@example.com") }, new[] { new MailboxAddress(null, "bob@example.com") }, subject, body);
        }

        private List<EmailMessage> StoredMessages()
        {
            // Reads messages/<id>.json relative to the working directory, where
            // JsonEmailMessageStore writes. A missing file throws.
            return _ids.Select(id => JsonSerializer.Deserialize<EmailMessage>(File.ReadAllText(Path.Combine("messages", id + ".json")))).ToList();
        }

        [Fact]
        public async Task FetchAsync_StoresMessagesAndAttachmentBlobsAndPublishesEvents()
        {
            var builder = new BodyBuilder { HtmlBody = "<p>Hello</p>" };
            builder.Attachments.Add("report.txt", Encoding.UTF8.GetBytes("report bytes"));
            // This embedded-message part is the second attachment, but the assertions expect only
            // report.txt to be stored.
            builder.Attachments.Add(new MessagePart { Message = Message("Inner", new TextPart("plain") { Text = "inner" }) });
            using (var client = await ConnectAsync())
            {
                await client.Inbox.AppendAsync(Message("Report", builder.ToMessageBody()));
                await client.Inbox.AppendAsync(Message("Plain", new TextPart("plain") { Text = "plain" }));
            }

            await _fetcher.FetchAsync();

            // Also checks that the MailKit module resolves IEmailFetcher to EmailFetcher.
            Assert.IsType<EmailFetcher>(_fetcher);
            var messages = StoredMessages();
            Assert.Equal(new[] { "Report", "Plain" }, messages.Select(m => m.Subject));
            // Stored messages and event ids match one to one and in the same order.
            Assert.Equal(_ids, messages.Select(m => m.Id));
            Assert.All(messages, m => Assert.Equal(_user, m.Account));
            Assert.Equal("[{\"a\":\"ann@example.com\",\"n\":\"Ann\"}]", messages[0].From);
            Assert.Equal("[{\"a\":\"bob@example.com\",\"n\":\"\"}]", messages[0].To);
            Assert.Contains("<p>Hello</p>", messages[0].HtmlBody);
            var attachment = Assert.Single(messages[0].Attachments);
            Assert.Equal("report.txt", attachment.FileName);
            Assert.Equal("text/plain", attachment.MimeType);
            // The blob holds the decoded attachment content, not its MIME encoding.
            Assert.Equal("report bytes", File.ReadAllText(Path.Combine("blobs", nameof(AttachmentContainer), attachment.FilePath)));
            Assert.Empty(messages[1].Attachments);
        }

        [Fact]
        public async Task FetchAsync_FollowsSearchFlagAndFolderSettings()
        {
            using (var client = await ConnectAsync())
            {
                await client.Inbox.AppendAsync(Message("Recent", new TextPart("plain")));
                // Its internal date is 30 days back, which is outside the 7-day window set below.
                await client.Inbox.AppendAsync(Message("Old", new TextPart("plain")), MessageFlags.None, DateTimeOffset.Now.AddDays(-30));
                // The true argument makes Archive a folder that can hold messages, at the top of
                // the personal namespace.
                var archive = await client.GetFolder(client.PersonalNamespaces[0]).CreateAsync("Archive", true);
                await archive.AppendAsync(Message("Archived", new TextPart("plain")));
            }
            Set("SearchNotSeen", "true");
            Set("SearchDays", "7");

            // Without FlagSeen the message stays unseen and is fetched again.
            await _fetcher.FetchAsync();
            await _fetcher.FetchAsync();
            Set("FlagSeen", "true");
            // An empty SearchDays removes the date limit, so the next fetch also picks up Old and
            // flags both messages seen.
            Set("SearchDays", "");
            await _fetcher.FetchAsync();
            // Both INBOX messages are now seen, so this fetch stores nothing.
            await _fetcher.FetchAsync();
            Set("DefaultFolder", "Archive");
            await _fetcher.FetchAsync();

            // Trace: fetches one and two each store Recent, because Old is too old and nothing
            // gets flagged. Fetch three stores Recent and Old. Fetch four finds nothing. Fetch
            // five searches Archive and stores Archived.
            Assert.Equal(new[] { "Recent", "Recent", "Recent", "Old", "Archived" }, StoredMessages().Select(m => m.Subject));
        }

        [Fact]
        public async Task GetAllFolderPathsAsync_ListsFoldersOfThePersonalNamespace()
        {
            using (var client = await ConnectAsync())
            {
                await client.GetFolder(client.PersonalNamespaces[0]).CreateAsync("Archive", true);
            }

            // Sorted because the fetcher's order is not relied on. INBOX and the new Archive are
            // the only folders expected.
            Assert.Equal(new[] { "Archive", "INBOX" }, (await _fetcher.GetAllFolderPathsAsync()).OrderBy(p => p));
        }

        [Fact]
        public void ToStandardMailAddress_WritesMailboxesAndSkipsGroups()
        {
            var list = InternetAddressList.Parse("Ann <ann@example.com>, bob@example.com, Team: carl@example.com;");

            Assert.Equal("[{\"a\":\"ann@example.com\",\"n\":\"Ann\"},{\"a\":\"bob@example.com\",\"n\":\"\"}]", list.ToStandardMailAddress());
            // An empty list gives an empty JSON array.
            Assert.Equal("[]", new InternetAddressList().ToStandardMailAddress());
        }
    }
}
