using System.Collections.Generic;

namespace IxvoLio.Abp.Wechat.MiniProgram;

public class WechatMiniProgramOptions
{
    /// <summary>
    /// Keyed by app id with the default comparer, so lookups are case-sensitive.
    /// </summary>
    public Dictionary<string, string> Apps { get; set; } = new();
}
