// Stand-in for the Volo.Abp.IdentityServer.Domain package: in-memory users, and IdentityServer from the settings.
using System;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Identity;
using Volo.Abp.Modularity;

namespace Volo.Abp.IdentityServer;

public class AbpIdentityServerDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        context.Services.AddDbContext<IdentityUserContext<IdentityUser, Guid>>(options =>
            options.UseInMemoryDatabase("Identity"));
        context.Services.AddIdentityCore<IdentityUser>()
            .AddEntityFrameworkStores<IdentityUserContext<IdentityUser, Guid>>();

        // Clients and API resources are read from configuration and kept in memory, where ABP's
        // module serves them from its stores.
        var builder = context.Services.AddIdentityServer()
            .AddInMemoryClients(configuration.GetSection("IdentityServer:Clients"))
            .AddInMemoryApiResources(configuration.GetSection("IdentityServer:ApiResources"))
            .AddDeveloperSigningCredential(persistKey: false);
        context.Services.ExecutePreConfiguredActions(builder);
    }
}
