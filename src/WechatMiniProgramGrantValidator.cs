/*
 * Turns a WeChat mini-program login code into an IdentityServer grant for a local identity user.
 * ValidateAsync checks the grant type, appId and code in that order. It then calls the WeChat
 * code-to-session API with an access token from the token provider, and looks up the user by name,
 * then by a derived email, creating the user if neither lookup finds one. SetSuccessResultAsync
 * builds the claims, sets the result and writes a security log. After that a login event is
 * published and the user's security stamp is renewed. Each failed check sets an invalid_grant
 * result and returns early.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityModel;
using IdentityServer4.Models;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using SKIT.FlurlHttpClient.Wechat.Api;
using SKIT.FlurlHttpClient.Wechat.Api.Models;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.Security.Claims;
using IxvoLio.Abp.Identity;
using IxvoLio.Abp.Wechat.MiniProgram;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace IxvoLio.Abp.IdentityServer.Wechat.MiniProgram;

/// <summary>
/// IdentityServer sends extension-grant token requests to this validator when their grant_type
/// matches GrantType.
/// </summary>
public class WechatMiniProgramGrantValidator : IExtensionGrantValidator
{
    private readonly IWechatMiniProgramApiHttpClientFactory _wechatMiniProgramApiHttpClientFactory;
    private readonly UserManager<IdentityUser> _userManager;
    private readonly IAuthTokenProvider _authTokenProvider;
    private readonly IGuidGenerator _generator;
    private readonly IDistributedEventBus _distributedEventBus;
    private readonly ILogger<WechatMiniProgramGrantValidator> _logger;
    public IdentitySecurityLogManager IdentitySecurityLogManager { get; }

    public WechatMiniProgramGrantValidator(IWechatMiniProgramApiHttpClientFactory
            wechatMiniProgramApiHttpClientFactory,
        UserManager<IdentityUser> userManager,
        IdentitySecurityLogManager identitySecurityLogManager,
        IAuthTokenProvider authTokenProvider,
        IGuidGenerator generator,
        IDistributedEventBus distributedEventBus,
        ILogger<WechatMiniProgramGrantValidator> logger)
    {
        IdentitySecurityLogManager = identitySecurityLogManager;
        _wechatMiniProgramApiHttpClientFactory = wechatMiniProgramApiHttpClientFactory;
        _userManager = userManager;
        _authTokenProvider = authTokenProvider;
        _generator = generator;
        _distributedEventBus = distributedEventBus;
        _logger = logger;
    }

    public async Task ValidateAsync(ExtensionGrantValidationContext context)
    {
        NameValueCollection requestParameters = context.Request.Raw;
        var grantType = requestParameters.Get(OidcConstants.TokenRequest.GrantType);
        // string.Equals(string) compares ordinally and is case-sensitive, so "WeChat-MiniProgram"
        // is rejected.
        if (grantType is null || !grantType.Equals(GrantType))
        {
            _logger.LogInformation("Invalid grant type: not allowed");
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant,
                "Invalid grant type: not allowed");
            return;
        }

        var appId = requestParameters.Get("appId");
        if (appId.IsNullOrWhiteSpace())
        {
            _logger.LogInformation("Invalid grant type: appId not found");
            context.Result =
                new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Invalid grant type: appId not found");
            return;
        }

        var code = requestParameters.Get("code");
        if (code.IsNullOrWhiteSpace())
        {
            _logger.LogInformation("Invalid grant type: code not found");
            context.Result =
                new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Invalid grant type: code not found");
            return;
        }

        // The HTTP client is created for the requested appId, and the access token is fetched for
        // that same client, so both belong to one mini-program.
        var httpClient = _wechatMiniProgramApiHttpClientFactory.Create(appId);
        var authToken = await _authTokenProvider.GetTokenAsync(httpClient).ConfigureAwait(false);
        var rsp = await httpClient.ExecuteSnsJsCode2SessionAsync(new SnsJsCode2SessionRequest
        {
            JsCode = code, GrantType = "authorization_code", AccessToken = authToken
        }).ConfigureAwait(false);
        // On failure the WeChat error message is used when present, otherwise a fixed fallback
        // text, in both the log and the client result.
        if (!rsp.IsSuccessful())
        {
            _logger.LogInformation(rsp.ErrorMessage ?? "获取微信小程序用户信息失败");
            context.Result =
                new GrantValidationResult(TokenRequestErrors.InvalidGrant, rsp.ErrorMessage ?? "获取微信小程序用户信息失败");
            return;
        }
        var userName = rsp.UnionId ?? rsp.OpenId;
        var user = await _userManager.FindByNameAsync(userName)
            .ConfigureAwait(false);
        var defaultEmail = userName + "@default.example";
        // A second lookup by the derived email still finds a user whose user name no longer
        // matches the WeChat id.
        if (user == null)
        {
            user = await _userManager.FindByEmailAsync(defaultEmail)
                .ConfigureAwait(false);
        }
        if (user == null)
        {
            // A new user gets a generated id, the WeChat id as both user name and Name, and the
            // derived email. CreateAsync is called without a password.
            user = new IdentityUser(_generator.Create(), userName, defaultEmail){Name=userName};
            var result = await _userManager.CreateAsync(user).ConfigureAwait(false);
            if(!result.Succeeded)
            {
                // The joined error descriptions go only to the log; the client receives the
                // generic "Create user error".
                string errorMessage = "";
                foreach (var error in result.Errors)
                {
                    errorMessage += error.Description + ";";
                }
                _logger.LogInformation("Create user error:" + errorMessage);
                context.Result =
                    new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Create user error");
                return;
            }
        }
        // The grant result is set before the event and stamp update. CheckErrors throws if the
        // stamp update fails, and that exception leaves ValidateAsync.
        await SetSuccessResultAsync(context, user,appId,rsp.OpenId,rsp.UnionId).ConfigureAwait(false);
        await _distributedEventBus.PublishAsync(new WechatMiniProgramLoginEto {  OpenId = rsp.OpenId, UnionId = rsp.UnionId ,UserId = user.Id}).ConfigureAwait(false);
        (await _userManager.UpdateSecurityStampAsync(user).ConfigureAwait(false)).CheckErrors();
    }

    protected virtual async Task SetSuccessResultAsync(ExtensionGrantValidationContext context, IdentityUser user, string appId, string openId, string? unionId)
    {
        // sub is the user's id as a string and becomes the subject of the issued token.
        var sub = await _userManager.GetUserIdAsync(user).ConfigureAwait(false);

        _logger.LogInformation("Credentials validated for username: {username}", user.UserName);

        var additionalClaims = new List<Claim>
        {
            new("AppId", appId),
            new("OpenId", openId),
        };
        // The UnionId claim is added only when WeChat returned a non-blank value.
        if (!unionId.IsNullOrWhiteSpace())
        {
            additionalClaims.Add(new Claim("UnionId", unionId!));
        }
        
        await AddCustomClaimsAsync(additionalClaims,user).ConfigureAwait(false);
        // "otp" is recorded as the authentication method, with the AppId, OpenId, optional UnionId
        // and any custom claims attached.
        context.Result = new GrantValidationResult(sub, "otp", additionalClaims.ToArray());
        await IdentitySecurityLogManager.SaveAsync(new IdentitySecurityLogContext
        {
            Identity = IdentitySecurityLogIdentityConsts.WechatMiniProgram,
            Action = IdentitySecurityLogActionConsts.LoginSucceeded,
            UserName = user.UserName,
            ClientId = await FindClientIdAsync(context).ConfigureAwait(false)
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// A null request or client yields a null ClientId in the security log, not an exception.
    /// </summary>
    protected virtual Task<string?> FindClientIdAsync(ExtensionGrantValidationContext context)
    {
        return Task.FromResult(context.Request?.Client?.ClientId);
    }

    /// <summary>
    /// Only users with a TenantId get a tenant claim, so host users get none. Overrides can append
    /// claims to the same list before it becomes the grant result.
    /// </summary>
    protected virtual Task AddCustomClaimsAsync(List<Claim> customClaims,IdentityUser user)
    {
        if (user.TenantId != null)
        {
            customClaims.Add(new Claim(AbpClaimTypes.TenantId, user.TenantId.Value.ToString()));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// ValidateAsync checks the request's grant_type against this value, and clients must send it
    /// exactly.
    /// </summary>
    public string GrantType => "wechat-miniprogram";
}
