// Stand-in for the Volo.Abp.Security package: the tenant claim type.
namespace Volo.Abp.Security.Claims;

public static class AbpClaimTypes
{
    public const string TenantId = "tenantid";
}
