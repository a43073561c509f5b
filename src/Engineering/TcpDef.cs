namespace Plugin.Platform.Equipment.Engineering;

/// <summary>TCP/IP 连接声明。</summary>
/// <param name="Key">稳定键（建议与设备抽象同名，如 PLC / Eq1）。</param>
/// <param name="Address">完整地址 <c>{ip}:{port}</c>。</param>
/// <param name="Name">展示名。</param>
public sealed record TcpDef(
    string Key,
    string Address,
    string Name);
