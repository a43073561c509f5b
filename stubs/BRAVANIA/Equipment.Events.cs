// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using BRAVANIA.Equipment.States;

namespace BRAVANIA.Equipment.Events;

/// <summary>Payload published after the equipment's state tree changed.</summary>
public sealed record EqpStateChangedEvent(AbortReason AbortReason);

/// <summary>Payload published after the equipment topology was rebuilt.</summary>
public sealed record EqpTopologyRebuiltEvent;
