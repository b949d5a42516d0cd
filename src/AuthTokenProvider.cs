/*
 * Fetches an access token through the client's cgi-bin token call and returns its AccessToken as
 * is; with the stub, a client whose secret is empty gets an empty token back.
 */
using System.Threading.Tasks;
using SKIT.FlurlHttpClient.Wechat.Api;
using SKIT.FlurlHttpClient.Wechat.Api.Models;
using Volo.Abp.DependencyInjection;

namespace IxvoLio.Abp.Wechat.MiniProgram;

public class AuthTokenProvider : IAuthTokenProvider, ITransientDependency
{
    public async Task<string> GetTokenAsync(WechatApiClient client)
    {
        var response = await client.ExecuteCgibinTokenAsync(new CgibinTokenRequest()).ConfigureAwait(false);
        return response.AccessToken;
    }
}
