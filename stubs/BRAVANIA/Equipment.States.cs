// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
namespace BRAVANIA.Equipment.States;

public enum EquipmentState { Uninitialized, Initializing, Idle, Reset, Running, Paused, Aborted, Faulted }

public enum AbortReason { None, StationFaulted, SafetyViolation, EmergencyStop }
