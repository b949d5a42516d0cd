/*
 * ABP module whose only job is to depend on the IdentityServer domain module.
 */
using Volo.Abp.IdentityServer;
using Volo.Abp.Modularity;

namespace IxvoLio.Abp.IdentityServer;

[DependsOn(typeof(AbpIdentityServerDomainModule))]
public class IdentityServerDomainModule : AbpModule
{
}
