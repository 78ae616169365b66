// Stand-in for Volo.Abp.BlobStoring, which the registry here does not serve: a container saves
// each blob as a file under blobs/<container type name>/ in the working directory.
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.BlobStoring
{
    public class AbpBlobStoringModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddTransient(typeof(IBlobContainer<>), typeof(FileBlobContainer<>));
        }
    }

    public interface IBlobContainer<TContainer>
        where TContainer : class
    {
        Task SaveAsync(string name, byte[] bytes);
    }

    public class FileBlobContainer<TContainer> : IBlobContainer<TContainer>
        where TContainer : class
    {
        public Task SaveAsync(string name, byte[] bytes)
        {
            var directory = Directory.CreateDirectory(Path.Combine("blobs", typeof(TContainer).Name));
            return File.WriteAllBytesAsync(Path.Combine(directory.FullName, name), bytes);
        }
    }
}
