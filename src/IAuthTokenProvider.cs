/*
 * Contract for getting an access token from a given WeChat client.
 */
using System.Threading.Tasks;
using SKIT.FlurlHttpClient.Wechat.Api;

namespace IxvoLio.Abp.Wechat.MiniProgram;

public interface IAuthTokenProvider
{
    Task<string> GetTokenAsync(WechatApiClient client);
}
