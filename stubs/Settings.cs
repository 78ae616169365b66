// Stand-in for Volo.Abp.Settings, which the registry here does not serve: values are read from
// IConfiguration["Settings:" + name], and a name that no SettingDefinitionProvider defined throws.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.Settings
{
    public class AbpSettingsModule : AbpModule
    {
    }

    public interface ISettingProvider
    {
        Task<string> GetOrNullAsync(string name);
    }

    public static class SettingProviderExtensions
    {
        public static async Task<bool> IsTrueAsync(this ISettingProvider settingProvider, string name)
        {
            return string.Equals(await settingProvider.GetOrNullAsync(name).ConfigureAwait(false), "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    public interface ISettingDefinitionContext
    {
        void Add(params SettingDefinition[] definitions);
    }

    public class SettingDefinition
    {
        public SettingDefinition(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public interface ISettingDefinitionProvider
    {
        void Define(ISettingDefinitionContext context);
    }

    public abstract class SettingDefinitionProvider : ISettingDefinitionProvider, ITransientDependency
    {
        public abstract void Define(ISettingDefinitionContext context);
    }

    public class ConfigurationSettingProvider : ISettingProvider, ISettingDefinitionContext, ISingletonDependency
    {
        private readonly IConfiguration _configuration;
        private readonly HashSet<string> _names = new HashSet<string>();

        public ConfigurationSettingProvider(IConfiguration configuration, IEnumerable<ISettingDefinitionProvider> providers)
        {
            _configuration = configuration;
            foreach (var provider in providers)
            {
                provider.Define(this);
            }
        }

        public void Add(params SettingDefinition[] definitions)
        {
            foreach (var definition in definitions)
            {
                _names.Add(definition.Name);
            }
        }

        public Task<string> GetOrNullAsync(string name)
        {
            if (!_names.Contains(name))
            {
                throw new AbpException("Undefined setting: " + name);
            }
            // Reads only IConfiguration under the Settings: prefix. ABP's setting provider also
            // falls back to a definition's default value and checks global, tenant and user
            // values, and none of these exist here.
            return Task.FromResult(_configuration["Settings:" + name]);
        }
    }
}
