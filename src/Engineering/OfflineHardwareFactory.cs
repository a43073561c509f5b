namespace Plugin.Platform.Equipment.Engineering;

/// <summary>
/// 离线设备定义拥有的运动卡行。
/// </summary>
public sealed record OfflineMotionCard(
    string CardKey,
    string CardType,
    int CardId,
    string Name,
    string? ConnectionKey,
    int AxisCount,
    int DiCount,
    int DoCount,
    int AiCount,
    int AoCount,
    bool Enabled);

/// <summary>
/// 离线设备定义拥有的 I/O 端子排行。
/// </summary>
public sealed record OfflineIoModule(
    string ModuleKey,
    string CardKey,
    string? Model,
    string IOType,
    int Slot,
    int StartChannel,
    int ChannelCount,
    bool Enabled,
    string? Notes);

/// <summary>
/// 离线设备定义拥有的端口和总线行。
/// </summary>
public sealed record OfflineCommunicationChannel(
    string CommKey,
    string Kind,
    string Protocol,
    string Name,
    string? Address,
    int? Port,
    string? OwnerKey,
    bool ExposeAsTcp,
    bool Enabled);
