/*
 * Immutable records describing digital and analog input and output signals by channel, key and
 * name.
 */
using BRAVANIA.Core.Enums;

namespace Plugin.Platform.Equipment.Engineering;

/// <summary>
/// Digital signals default to normal polarity, while the analog definitions carry no polarity.
/// </summary>
public sealed record DiDef(int Channel, string Key, string Name, SignalPolarity Polarity = SignalPolarity.Normal);
public sealed record DoDef(int Channel, string Key, string Name, SignalPolarity Polarity = SignalPolarity.Normal);
public sealed record AiDef(int Channel, string Key, string Name);
public sealed record AoDef(int Channel, string Key, string Name);
