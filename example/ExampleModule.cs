/*
 * Declares the sample app's root ABP module, which depends on the mini-program sign-in module.
 */
using IxvoLio.Abp.IdentityServer.Wechat.MiniProgram;
using Volo.Abp.Modularity;

namespace Example;

[DependsOn(typeof(AbpIdentityServerWechatMiniProgramModule))]
public class ExampleModule : AbpModule
{
}
