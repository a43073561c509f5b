// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
namespace BRAVANIA.Core.Enums;

public enum AlarmLevel { Error, Critical }

public enum SignalPolarity { Normal, Nc }
