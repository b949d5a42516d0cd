/*
 * Shared constant naming the WeChat mini-program identity kind.
 */
namespace IxvoLio.Abp.Identity;

public static class IdentitySecurityLogIdentityConsts
{
    public const string WechatMiniProgram = "WechatMiniProgram";
}
