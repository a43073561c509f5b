namespace Plugin.Platform.Equipment.Engineering;

/// <summary>单个轴的配置声明。</summary>
/// <param name="Index">轴号。</param>
/// <param name="Key">稳定键（建议 X/Y/Z/R）。</param>
/// <param name="Name">展示名（用户可改）。</param>
/// <param name="PulsePerMm">每 mm 脉冲数；直线轴语义。</param>
/// <param name="LeadMm">丝杆导程。</param>
/// <param name="MicroStep">细分（0=保持控制卡全局设定）。</param>
/// <param name="HomeMode">回零模式（负数=不下发）。</param>
/// <param name="HomeDirection">回零方向（负数=不下发）。</param>
public sealed record AxisDef(
    int Index,
    string Key,
    string Name,
    double PulsePerMm,
    double LeadMm = 0,
    int MicroStep = 0,
    int HomeMode = -1,
    int HomeDirection = -1);
