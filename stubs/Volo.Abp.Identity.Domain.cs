// Stand-in for the Volo.Abp.Identity.Domain package: the user, and a security log written to the log.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Identity;

public class IdentityUser : IdentityUser<Guid>
{
    public IdentityUser(Guid id, string userName, string email)
    {
        Id = id;
        UserName = userName;
        Email = email;
    }

    public string? Name { get; set; }
    public Guid? TenantId { get; set; }
}

public class IdentitySecurityLogContext
{
    public string? Identity { get; set; }
    public string? Action { get; set; }
    public string? UserName { get; set; }
    public string? ClientId { get; set; }
}

public static class IdentitySecurityLogActionConsts
{
    public const string LoginSucceeded = "LoginSucceeded";
}

public class IdentitySecurityLogManager : ITransientDependency
{
    private readonly ILogger<IdentitySecurityLogManager> _logger;

    public IdentitySecurityLogManager(ILogger<IdentitySecurityLogManager> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Only writes a log line, whereas ABP's manager fills in and stores a security log record.
    /// </summary>
    public virtual Task SaveAsync(IdentitySecurityLogContext context)
    {
        _logger.LogInformation("Security log: {Identity} {Action} {UserName} {ClientId}",
            context.Identity, context.Action, context.UserName, context.ClientId);
        return Task.CompletedTask;
    }
}

public static class IdentityResultExtensions
{
    public static void CheckErrors(this IdentityResult result)
    {
        if (!result.Succeeded)
        {
            // Throws InvalidOperationException, where ABP throws its own
            // AbpIdentityResultException.
            throw new InvalidOperationException(string.Join(" ", result.Errors.Select(e => e.Description)));
        }
    }
}
