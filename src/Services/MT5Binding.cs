using System;
using System.Text.Json.Serialization;

namespace AITradeController.Services;

/// <summary>
/// MT5 账户绑定记录. 绑定键: server + login.
/// </summary>
public class MT5Binding
{
    /// <summary>MT5 账户号 (登录 MT5 客户端用的那个号). 也是绑定键的一部分.</summary>
    [JsonPropertyName("login")]
    public long Login { get; set; }

    /// <summary>经纪商服务器名 (如 "Exness-MT5Trial2"). 与 login 一起构成绑定唯一键.</summary>
    [JsonPropertyName("server")]
    public string Server { get; set; } = "";

    /// <summary>经纪商实际下单品种. 空=用检测到的品种.</summary>
    [JsonPropertyName("symbol")]
    public string SymbolName { get; set; } = "";

    /// <summary>绑定时记录的终端标识 hash.</summary>
    [JsonPropertyName("hash")]
    public string Hash { get; set; } = "";

    /// <summary>MT5 数据目录绝对路径.</summary>
    [JsonPropertyName("dataDir")]
    public string DataDir { get; set; } = "";

    /// <summary>bridge 目录绝对路径.</summary>
    [JsonPropertyName("bridgeDir")]
    public string BridgeDir { get; set; } = "";

    /// <summary>用户自定义昵称. 展示用.</summary>
    [JsonPropertyName("label")]
    public string Label { get; set; } = "";

    /// <summary>首次绑定时间.</summary>
    [JsonPropertyName("boundAt")]
    public DateTime BoundAt { get; set; }
}
