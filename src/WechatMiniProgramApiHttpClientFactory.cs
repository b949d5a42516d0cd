/*
 * Builds a WeChat API client per app id, taking the secret from the Apps map of options read once,
 * since the factory is a singleton.
 */
using Microsoft.Extensions.Options;
using SKIT.FlurlHttpClient.Wechat.Api;
using Volo.Abp.DependencyInjection;

namespace IxvoLio.Abp.Wechat.MiniProgram;

public class WechatMiniProgramApiHttpClientFactory : IWechatMiniProgramApiHttpClientFactory, ISingletonDependency
{
    private readonly WechatMiniProgramOptions _options;

    public WechatMiniProgramApiHttpClientFactory(IOptions<WechatMiniProgramOptions> options)
    {
        _options = options.Value;
    }

    public WechatApiClient Create(string appId)
    {
        // An unknown app id leaves appSecret null, so the client gets an empty secret rather than
        // an exception being thrown here.
        _options.Apps.TryGetValue(appId, out var appSecret);
        return new WechatApiClient(new WechatApiClientOptions { AppId = appId, AppSecret = appSecret ?? string.Empty });
    }
}
