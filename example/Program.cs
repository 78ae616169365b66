/*
 * Starts an ABP application on the MailKit email-fetching module, registers Program as the handler
 * for fetched-message events, prints each folder path the fetcher returns, runs one fetch and then
 * shuts down. Each FetchEmailMessageEto published during FetchAsync reaches HandleEventAsync,
 * which prints the message id.
 */
using System;
using System.Threading.Tasks;
using IxvoLio.Abp.EmailFetching.MailKit;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.EventBus.Distributed;

namespace IxvoLio.Abp.EmailFetching.Example
{
    public class Program : IDistributedEventHandler<FetchEmailMessageEto>
    {
        public static async Task Main()
        {
            using var application = await AbpApplicationFactory.CreateAsync<AbpEmailFetchingMailKitModule>(options =>
            {
                // The container builds the handler instance from this singleton registration; Main
                // itself never creates a Program.
                options.Services.AddSingleton<IDistributedEventHandler<FetchEmailMessageEto>, Program>();
            });
            // Initialization has to finish before the fetcher is resolved and used.
            await application.InitializeAsync();
            var fetcher = application.ServiceProvider.GetRequiredService<IEmailFetcher>();
            foreach (var path in await fetcher.GetAllFolderPathsAsync())
            {
                Console.WriteLine("Folder: " + path);
            }
            await fetcher.FetchAsync();
            await application.ShutdownAsync();
        }

        public Task HandleEventAsync(FetchEmailMessageEto eventData)
        {
            Console.WriteLine("Fetched: " + eventData.Id);
            return Task.CompletedTask;
        }
    }
}
