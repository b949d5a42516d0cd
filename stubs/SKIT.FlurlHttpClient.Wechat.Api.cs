// Stand-in for the SKIT.FlurlHttpClient.Wechat.Api package and WeChat's sign-in service behind it (no server runs).
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SKIT.FlurlHttpClient.Wechat.Api.Models;

namespace SKIT.FlurlHttpClient.Wechat.Api
{
    public class WechatApiClientOptions
    {
        public string AppId { get; set; } = string.Empty;
        public string AppSecret { get; set; } = string.Empty;
    }

    public class WechatApiClient
    {
        private const string InvalidAppSecret = "invalid appsecret";
        /// <summary>
        /// Static, so a code spent by any client counts as used for every client and every test in
        /// the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> UsedCodes = new();
        private readonly WechatApiClientOptions _options;

        public WechatApiClient(WechatApiClientOptions options)
        {
            _options = options;
        }

        public Task<CgibinTokenResponse> ExecuteCgibinTokenAsync(CgibinTokenRequest request)
        {
            // No request is sent here: any non-empty secret yields a fresh random token, while
            // WeChat checks the app id and secret.
            return Task.FromResult(_options.AppSecret.Length == 0
                ? new CgibinTokenResponse { ErrorMessage = InvalidAppSecret }
                : new CgibinTokenResponse { AccessToken = Guid.NewGuid().ToString("N") });
        }

        // A code reads "user.n"; a code without "." stands for an app with no open platform binding.
        public Task<SnsJsCode2SessionResponse> ExecuteSnsJsCode2SessionAsync(SnsJsCode2SessionRequest request)
        {
            var response = new SnsJsCode2SessionResponse();
            var user = request.JsCode.Split('.')[0];
            if (_options.AppSecret.Length == 0)
            {
                response.ErrorMessage = InvalidAppSecret;
            }
            else if (!UsedCodes.TryAdd(request.JsCode, true))
            {
                response.ErrorMessage = "code been used";
            }
            else
            {
                response.OpenId = Hash(_options.AppId + "/" + user);
                response.UnionId = user == request.JsCode ? null : Hash(user);
            }

            return Task.FromResult(response);
        }

        private static string Hash(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..28];
        }
    }
}

namespace SKIT.FlurlHttpClient.Wechat.Api.Models
{
    public abstract class WechatApiResponse
    {
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Success here means only that ErrorMessage is null, unlike the SKIT library, which checks
        /// the HTTP status and a zero ErrorCode.
        /// </summary>
        public bool IsSuccessful()
        {
            return ErrorMessage == null;
        }
    }

    public class CgibinTokenRequest
    {
    }

    public class CgibinTokenResponse : WechatApiResponse
    {
        public string AccessToken { get; set; } = string.Empty;
    }

    public class SnsJsCode2SessionRequest
    {
        public string JsCode { get; set; } = string.Empty;
        public string GrantType { get; set; } = string.Empty;
        public string AccessToken { get; set; } = string.Empty;
    }

    public class SnsJsCode2SessionResponse : WechatApiResponse
    {
        public string OpenId { get; set; } = string.Empty;
        public string? UnionId { get; set; }
    }
}
