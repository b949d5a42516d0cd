using System;

namespace IxvoLio.Abp.IdentityServer.Wechat.MiniProgram;

/// <summary>
/// UnionId stays null when the sign-in service returns no union id.
/// </summary>
public class WechatMiniProgramLoginEto
{
    public string OpenId { get; set; } = string.Empty;

    public string? UnionId { get; set; }

    public Guid UserId { get; set; }
}
