/*
 * Runs the WeChat mini-program extension grant validator end to end inside a real ABP application,
 * with one configured app and the stubbed WeChat client. The constructor starts the application
 * and opens a DI scope for each test. SignInAsync turns a code, app id and grant type into a raw
 * token request, runs the validator and returns its result. Accounts are then looked up through
 * UserManager from the same scope. Each test uses its own user prefix (alice, bob, carol, dave)
 * because the stub's set of used codes is static and outlives a single test.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;
using IdentityServer4.Models;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Xunit;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace IxvoLio.Abp.IdentityServer.Wechat.MiniProgram.Tests;

public class WechatMiniProgramGrantValidatorTests : IDisposable
{
    private const string AppId = "wx-test-app";
    private readonly IAbpApplicationWithInternalServiceProvider _application;
    private readonly IServiceScope _scope;
    private readonly UserManager<IdentityUser> _userManager;

    public WechatMiniProgramGrantValidatorTests()
    {
        // Maps exactly one app id to a secret; that key binds into WechatMiniProgramOptions.Apps,
        // so the factory finds it.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Abp:Telemetry:IsEnabled"] = "false", ["WechatMiniProgram:Apps:" + AppId] = "test-secret"
        }).Build();
        // Swapping in this configuration makes every module read the in-memory settings above
        // instead of any app settings file.
        _application = AbpApplicationFactory.Create<AbpIdentityServerWechatMiniProgramModule>(options =>
            options.Services.ReplaceConfiguration(configuration));
        _application.Initialize();
        _scope = _application.ServiceProvider.CreateScope();
        _userManager = _scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();
    }

    [Fact]
    public async Task SignIn_CreatesTheAccountOnceAndFindsItAgain()
    {
        // In the stub, "alice.1" and "alice.2" share the user part "alice", so both sign-ins get
        // the same union id and must land on one account.
        var first = await SignInAsync("alice.1");
        var unionId = Claim(first, "UnionId")!;
        var user = (await _userManager.FindByNameAsync(unionId))!;
        // Captured so the final assertion can show that the second sign-in changed the stored
        // security stamp.
        var stamp = user.SecurityStamp;
        var second = await SignInAsync("alice.2");

        Assert.Equal(user.Id.ToString(), Claim(first, "sub"));
        Assert.Equal(user.Id.ToString(), Claim(second, "sub"));
        // The new account's email is built from the union id plus "@default.example".
        Assert.Equal(unionId + "@default.example", user.Email);
        Assert.Equal(AppId, Claim(first, "AppId"));
        Assert.NotNull(Claim(first, "OpenId"));
        Assert.NotEqual(stamp, user.SecurityStamp);
    }

    [Fact]
    public async Task SignIn_RefusesInvalidRequests()
    {
        // Spends "bob.1" first so that reusing it below hits the stub's "code been used" refusal.
        await SignInAsync("bob.1");
        var refusals = new[]
        {
            (await SignInAsync("bob.2", grantType: "password"), "Invalid grant type: not allowed"),
            (await SignInAsync("bob.3", appId: null), "Invalid grant type: appId not found"),
            (await SignInAsync(null), "Invalid grant type: code not found"),
            (await SignInAsync("bob.1"), "code been used"),
            (await SignInAsync("bob.4", appId: "wx-unknown-app"), null)
        };

        foreach (var (result, description) in refusals)
        {
            Assert.Equal("invalid_grant", result.Error);
            if (description != null)
            {
                Assert.Equal(description, result.ErrorDescription);
            }
        }
    }

    [Fact]
    public async Task SignIn_WithoutUnionId_NamesTheAccountByOpenId()
    {
        // A code without a dot makes the stub return no union id, so the account is named by the
        // open id instead.
        var result = await SignInAsync("carol");

        Assert.Null(Claim(result, "UnionId"));
        Assert.Equal(Claim(result, "sub"), (await _userManager.FindByNameAsync(Claim(result, "OpenId")!))!.Id.ToString());
    }

    [Fact]
    public async Task SignIn_FindsARenamedTenantAccountByItsDefaultEmail()
    {
        var unionId = Claim(await SignInAsync("dave.1"), "UnionId")!;
        var user = (await _userManager.FindByNameAsync(unionId))!;
        // Renaming the user and moving them to a tenant means the union-id name no longer matches,
        // so the next sign-in can only find the account by its default email.
        user.UserName = "dave-renamed";
        user.TenantId = Guid.NewGuid();
        Assert.True((await _userManager.UpdateAsync(user)).Succeeded);

        var result = await SignInAsync("dave.2");

        Assert.Equal(user.Id.ToString(), Claim(result, "sub"));
        Assert.Null(await _userManager.FindByNameAsync(unionId));
        // The tenant claim proves the grant carried the moved account's TenantId into the subject.
        Assert.Equal(user.TenantId.ToString(), Claim(result, "tenantid"));
    }

    public void Dispose()
    {
        _scope.Dispose();
        _application.Dispose();
    }

    /// <summary>
    /// The defaults form a valid request; tests override one parameter at a time to trigger each
    /// refusal.
    /// </summary>
    private async Task<GrantValidationResult> SignInAsync(string? code, string? appId = AppId, string grantType = "wechat-miniprogram")
    {
        // Null values stand in for absent request parameters, which the validator reports as "not
        // found".
        var raw = new NameValueCollection { ["grant_type"] = grantType, ["appId"] = appId, ["code"] = code };
        var context = new ExtensionGrantValidationContext
        {
            Request = new ValidatedTokenRequest { Raw = raw, Client = new Client { ClientId = "mini-program" } }
        };
        await _scope.ServiceProvider.GetRequiredService<IExtensionGrantValidator>().ValidateAsync(context);
        return context.Result;
    }

    private static string? Claim(GrantValidationResult result, string type)
    {
        // Gives null when the grant failed and has no subject, or when the claim is absent.
        return result.Subject?.FindFirst(type)?.Value;
    }
}
