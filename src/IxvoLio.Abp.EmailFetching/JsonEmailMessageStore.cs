using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace IxvoLio.Abp.EmailFetching
{
    /// <summary>
    /// Writes each message, attachments included, to messages/&lt;Id&gt;.json in the working directory.
    /// </summary>
    public class JsonEmailMessageStore : IEmailMessageStore, ITransientDependency
    {
        public Task SaveAsync(EmailMessage message)
        {
            var directory = Directory.CreateDirectory("messages");
            return File.WriteAllTextAsync(Path.Combine(directory.FullName, message.Id + ".json"), JsonSerializer.Serialize(message));
        }
    }
}
