/*
 * Defines three sealed state machines over EquipmentState, for equipment, module and station. Each
 * starts in Idle unless given another state, and each gets the same EqpStateMachineCfg setup, so
 * all three share one set of rules.
 */
using BRAVANIA.Equipment.States;

namespace BRAVANIA.Equipment.StateMachines;

/// <summary>设备状态机 - 默认从Idle开始</summary>
public sealed class EqpStateMachine : StateMachine<EquipmentState>
{
    public EqpStateMachine(EquipmentState initialState = EquipmentState.Idle)
        : base(initialState)
    {
        // Runs after the base constructor has taken the initial state.
        EqpStateMachineCfg.Apply(this);
    }
}

/// <summary>模块状态机 - 默认从Idle开始</summary>
public sealed class ModuleStateMachine : StateMachine<EquipmentState>
{
    public ModuleStateMachine(EquipmentState initialState = EquipmentState.Idle)
        : base(initialState)
    {
        // Same setup as the equipment machine.
        EqpStateMachineCfg.Apply(this);
    }
}

/// <summary>站点状态机 - 默认从Idle开始</summary>
public sealed class StationStateMachine : StateMachine<EquipmentState>
{
    public StationStateMachine(EquipmentState initialState = EquipmentState.Idle)
        : base(initialState)
    {
        EqpStateMachineCfg.Apply(this);
    }
}
