/*
 * Contract for building a WeChat API client for one app id.
 */
using SKIT.FlurlHttpClient.Wechat.Api;

namespace IxvoLio.Abp.Wechat.MiniProgram;

public interface IWechatMiniProgramApiHttpClientFactory
{
    WechatApiClient Create(string appId);
}
