// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using BRAVANIA.Core.Enums;

namespace BRAVANIA.Core.Cfg.Options;

public sealed class MotionConfig
{
    public List<MotionCardOptions>? Cards { get; set; }
}

public sealed class MotionCardOptions
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string? CardType { get; set; }
    public int CardId { get; set; }
    public int AxisCount { get; set; }
    public int DiCount { get; set; }
    public int DoCount { get; set; }
    public int AdCount { get; set; }
    public int DaCount { get; set; }
    public List<MotionAxisOptions>? Axis { get; set; }
    public List<MotionIoChannelOptions>? Di { get; set; }
    public List<MotionIoChannelOptions>? Do { get; set; }
    public List<MotionAnalogChannelOptions>? Ai { get; set; }
    public List<MotionAnalogChannelOptions>? Ao { get; set; }
}

public sealed class MotionAxisOptions
{
    public string Key { get; set; } = "";
    public string? Name { get; set; }
    public double PulsePerMm { get; set; }
}

public sealed class MotionIoChannelOptions
{
    public string Key { get; set; } = "";
    public string? Name { get; set; }
    public SignalPolarity Polarity { get; set; }
}

public sealed class MotionAnalogChannelOptions
{
    public string Key { get; set; } = "";
    public string? Name { get; set; }
}

public sealed class CommOptions
{
    public List<CommChannelDef>? Channels { get; set; }
}

public sealed class CommChannelDef
{
    public string Key { get; set; } = "";
    public string? Name { get; set; }
    public string? ConnectionString { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
}
