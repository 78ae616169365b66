/*
 * Declares the fetcher that pulls mail and lists folder paths, and the store that each fetched
 * message is saved to.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxvoLio.Abp.EmailFetching
{
    public interface IEmailFetcher
    {
        Task FetchAsync();

        Task<IEnumerable<string>> GetAllFolderPathsAsync();
    }

    public interface IEmailMessageStore
    {
        Task SaveAsync(EmailMessage message);
    }
}
