/*
 * Adds the WeChat mini-program extension grant validator to the IdentityServer builder, on top of
 * the mini-program and IdentityServer domain modules this module depends on.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.Modularity;
using IxvoLio.Abp.IdentityServer;
using IxvoLio.Abp.Wechat.MiniProgram;

namespace IxvoLio.Abp.IdentityServer.Wechat.MiniProgram;

[DependsOn(typeof(AbpWechatMiniProgramModule), typeof(IdentityServerDomainModule))]
public class AbpIdentityServerWechatMiniProgramModule : AbpModule
{

    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        // PreConfigure stores this action, and it runs later when the IdentityServer builder is
        // configured.
        PreConfigure<IIdentityServerBuilder>(builder =>
        {
            builder.AddExtensionGrantValidator<WechatMiniProgramGrantValidator>();
        });
    }

}
