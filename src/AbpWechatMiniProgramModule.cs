/*
 * Binds the WechatMiniProgram configuration section to WechatMiniProgramOptions, so each key under
 * its Apps subsection maps an app id to that app's secret.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace IxvoLio.Abp.Wechat.MiniProgram;

public class AbpWechatMiniProgramModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<WechatMiniProgramOptions>(context.Services.GetConfiguration().GetSection("WechatMiniProgram"));
    }
}
