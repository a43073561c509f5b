/*
 * Defines the transition table that equipment, station and module state machines share, and the
 * states that run an entry flow. Reset leads from Idle, Faulted or Aborted into Reset, which ends
 * in Idle or Faulted. Start and Complete cycle between Idle and Running, Pause and Resume between
 * Running and Paused, and Stop aborts Reset, Running or Paused. Fault reaches Faulted from the six
 * listed states, and EmergencyStop from every state except Faulted. Only Reset and Running carry
 * an entry flow, entered by the Reset and Start commands.
 */
using BRAVANIA.Equipment.Operation;
using BRAVANIA.Equipment.States;

namespace BRAVANIA.Equipment.StateMachines;

/// <summary>设备、工站与模组状态机共用的转移表。</summary>
public static class EqpStateMachineCfg
{
    public static void Apply(StateMachine<EquipmentState> machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        // Faulted and Aborted are included so that a reset is the way back to Idle after a fault
        // or a stop.
        foreach (var from in new[] { EquipmentState.Idle, EquipmentState.Faulted, EquipmentState.Aborted })
            machine.Permit(from, "Reset", EquipmentState.Reset);
        machine.Permit(EquipmentState.Reset, "ResetSuccess", EquipmentState.Idle);
        machine.Permit(EquipmentState.Reset, "ResetFail", EquipmentState.Faulted);
        machine.Permit(EquipmentState.Idle, "Start", EquipmentState.Running);
        machine.Permit(EquipmentState.Running, "Complete", EquipmentState.Idle);
        machine.Permit(EquipmentState.Running, "Pause", EquipmentState.Paused);
        machine.Permit(EquipmentState.Paused, "Resume", EquipmentState.Running);
        foreach (var from in new[] { EquipmentState.Reset, EquipmentState.Running, EquipmentState.Paused })
            machine.Permit(from, "Stop", EquipmentState.Aborted);
        foreach (var from in new[] { EquipmentState.Initializing, EquipmentState.Idle, EquipmentState.Reset, EquipmentState.Running, EquipmentState.Paused, EquipmentState.Aborted })
            machine.Permit(from, "Fault", EquipmentState.Faulted);
        // Enum.GetValues covers every declared state, so EmergencyStop leads to Faulted from each
        // of them except Faulted itself.
        foreach (var from in Enum.GetValues<EquipmentState>())
        {
            if (from != EquipmentState.Faulted)
                machine.Permit(from, "EmergencyStop", EquipmentState.Faulted);
        }
    }
}

/// <summary>状态与入口 Flow 的策略：只有复位与运行态执行入口流程。</summary>
public static class EqpStateMachineDef
{
    /// <summary>执行入口 Flow 的状态，以及进入该状态的操作命令。</summary>
    public static IReadOnlyDictionary<EquipmentState, OperationCommand> FlowPolicies { get; } =
        new Dictionary<EquipmentState, OperationCommand>
        {
            [EquipmentState.Reset] = OperationCommand.Reset,
            [EquipmentState.Running] = OperationCommand.Start,
        };

    public static bool IsFlowState(EquipmentState state) => FlowPolicies.ContainsKey(state);
}
