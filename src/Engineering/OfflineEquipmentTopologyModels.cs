/*
 * Declares two positional records with value equality and init-only properties: one holds a motion
 * axis's card, numbering and scaling values, the other an I/O point's card, module, channel,
 * wiring and polarity.
 */
using BRAVANIA.Core.Enums;

namespace Plugin.Platform.Equipment.Engineering;

public sealed record OfflineAxis(
    string AxisKey,
    string Name,
    string CardKey,
    int LocalAxis,
    int AxisNo,
    double PulsePerMm,
    double LeadMm,
    int MicroStep,
    int HomeMode,
    int HomeDirection);

/// <summary>
/// Polarity is typed by the SignalPolarity enum, while IOType and SignalType are plain strings that
/// the record itself does not check.
/// </summary>
public sealed record OfflineIoPoint(
    string IOType,
    string ResourceKey,
    string Name,
    string CardKey,
    string ModuleKey,
    string ModuleAddress,
    int LocalChannel,
    int Channel,
    string WireAddress,
    SignalPolarity Polarity,
    string SignalType);
