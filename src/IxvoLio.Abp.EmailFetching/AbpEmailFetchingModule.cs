/*
 * Declares the core email-fetching module and the modules it depends on for settings, blob
 * storing, GUIDs and the event bus. It also defines the nine IMAP settings, each named with the
 * IxvoLio.Abp.EmailFetching.Imap. prefix.
 */
using Volo.Abp.BlobStoring;
using Volo.Abp.EventBus;
using Volo.Abp.Guids;
using Volo.Abp.Modularity;
using Volo.Abp.Settings;

namespace IxvoLio.Abp.EmailFetching
{
    [DependsOn(typeof(AbpSettingsModule), typeof(AbpBlobStoringModule), typeof(AbpGuidsModule), typeof(AbpEventBusModule))]
    public class AbpEmailFetchingModule : AbpModule
    {
    }

    public class EmailFetchingSettingDefinitionProvider : SettingDefinitionProvider
    {
        public override void Define(ISettingDefinitionContext context)
        {
            // Only defined names can be read, because the setting provider throws for any other
            // name, so a new setting must be added here. Example: Port becomes
            // IxvoLio.Abp.EmailFetching.Imap.Port.
            foreach (var name in new[] { "Host", "Port", "EnableSsl", "UserName", "Password", "DefaultFolder", "FlagSeen", "SearchNotSeen", "SearchDays" })
            {
                context.Add(new SettingDefinition("IxvoLio.Abp.EmailFetching.Imap." + name));
            }
        }
    }
}
