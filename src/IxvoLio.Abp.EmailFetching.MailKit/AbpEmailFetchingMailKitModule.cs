/*
 * ABP module for this assembly, initialized after AbpEmailFetchingModule; it configures nothing
 * itself.
 */
using Volo.Abp.Modularity;

namespace IxvoLio.Abp.EmailFetching.MailKit
{
    [DependsOn(typeof(AbpEmailFetchingModule))]
    public class AbpEmailFetchingMailKitModule : AbpModule
    {
    }
}
