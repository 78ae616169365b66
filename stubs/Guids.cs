// Stand-in for Volo.Abp.Guids, which the registry here does not serve.
using System;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.Guids
{
    public class AbpGuidsModule : AbpModule
    {
    }

    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class SimpleGuidGenerator : IGuidGenerator, ITransientDependency
    {
        public Guid Create()
        {
            return Guid.NewGuid();
        }
    }
}
