/*
 * Debug rows that each wrap one equipment capability for a UI: a parameterless action, a cylinder,
 * a pump, a valve, a flow controller, a pressure controller or a plasma supply. Every command
 * hands the owning view model the row itself, a caption, the row's reference and a cancellable
 * async call to the device, all through owner.Run. The abstract base keeps the shared busy,
 * success and failure state, changed only through MarkBusy, MarkCompleted and MarkUnavailable.
 * Device readings are read live on every get, so the UI sees new values only after NotifyFeedback
 * raises change notifications for them.
 */
using System.Windows.Input;
using BRAVANIA.Equipment.Actions;
using BRAVANIA.Equipment.Capabilities;
using BRAVANIA.UI.Foundation.Mvvm;

namespace Plugin.Platform.Equipment.ViewModels;

/// <summary>设备无参数命令项。</summary>
public sealed class EquipmentActionDebugItem : AtomicDeviceItem
{
    /// <summary>
    /// May be null, in which case StateText shows "-".
    /// </summary>
    private readonly IVacChamber? _chamber;

    public EquipmentActionDebugItem(
        AtomicCapabilityDebugViewModel owner,
        string ownerRef,
        string ownerName,
        EquipmentAction action,
        IVacChamber? chamber)
        : base(ownerRef)
    {
        _chamber = chamber;
        OwnerRef = ownerRef;
        ActionKey = action.Key.Value;
        DisplayName = action.Name;
        // A blank or whitespace owner name falls back to the reference, so ownerName "  " with
        // ownerRef "PM1" gives OwnerName "PM1".
        OwnerName = string.IsNullOrWhiteSpace(ownerName) ? ownerRef : ownerName;
        // The command below always calls ExecuteAsync with null arguments, so an action that
        // declares an ArgsType is marked unavailable and its CanExecute returns false.
        RequiresArguments = action.ArgsType is not null;
        if (RequiresArguments)
        {
            MarkUnavailable("需要显式参数");
        }
        // CanExecute also checks IsBusy; the Mark methods call InvalidateRequerySuggested so this
        // predicate can be re-evaluated when the busy state changes.
        RunCommand = new RelayCommand(
            _ => owner.Run(this, $"{OwnerName}：{DisplayName}", ownerRef, ct => action.ExecuteAsync(null, ct)),
            _ => !RequiresArguments && !IsBusy);
    }

    public string OwnerRef { get; }
    public string ActionKey { get; }
    public string DisplayName { get; }
    public string OwnerName { get; }
    public bool RequiresArguments { get; }

    public string StateText
    {
        get
        {
            // Any exception from GetSnapshot is turned into "-" so that a binding reading this
            // getter never throws.
            try
            {
                return _chamber?.GetSnapshot().State.ToString() ?? "-";
            }
            catch (Exception)
            {
                return "-";
            }
        }
    }

    public ICommand RunCommand { get; }

    /// <summary>
    /// Only StateText is re-raised, because every other property here is set once in the
    /// constructor.
    /// </summary>
    public override void NotifyFeedback() => OnPropertyChanged(nameof(StateText));
}

/// <summary>气缸伸出与缩回命令调试项。</summary>
public sealed class CylinderDebugItem : AtomicDeviceItem
{
    private readonly ICylinder _cylinder;

    public CylinderDebugItem(AtomicCapabilityDebugViewModel owner, ICylinder cylinder)
        : base(cylinder.Reference)
    {
        _cylinder = cylinder;
        // These cylinder commands have no CanExecute predicate, so they stay enabled while IsBusy
        // is true.
        ExtendCommand = new RelayCommand(
            _ => owner.Run(this, DisplayName + "：伸出", Reference, ct => _cylinder.ExtendAsync(ct)));
        RetractCommand = new RelayCommand(
            _ => owner.Run(this, DisplayName + "：缩回", Reference, ct => _cylinder.RetractAsync(ct)));
    }

    public string Key => _cylinder.Key;
    public string DisplayName => _cylinder.DisplayName;
    /// <summary>
    /// Reads the cylinder on each get; the UI picks up a new value only when NotifyFeedback raises
    /// the change.
    /// </summary>
    public string StateText => _cylinder.State.ToString();
    public bool IsExtended => _cylinder.IsExtended;
    public bool IsRetracted => _cylinder.IsRetracted;
    public ICommand ExtendCommand { get; }
    public ICommand RetractCommand { get; }

    public override void NotifyFeedback()
    {
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(IsExtended));
        OnPropertyChanged(nameof(IsRetracted));
    }
}

/// <summary>原子能力调试项的公共执行状态。</summary>
public abstract class AtomicDeviceItem : ObservableObject
{
    /// <summary>
    /// Before the first run, and while busy, IsSuccess and IsFailure are both false.
    /// </summary>
    private bool _isBusy;
    private bool _isSuccess;
    private bool _isFailure;
    /// <summary>
    /// Standby label shown until the first MarkBusy or MarkUnavailable call.
    /// </summary>
    private string _executionStateText = "待命";
    private string _lastMessage = string.Empty;

    protected AtomicDeviceItem(string reference)
    {
        Reference = reference;
    }

    public string Reference { get; }
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }
    public bool IsSuccess { get => _isSuccess; private set => SetProperty(ref _isSuccess, value); }
    public bool IsFailure { get => _isFailure; private set => SetProperty(ref _isFailure, value); }
    public string ExecutionStateText { get => _executionStateText; private set => SetProperty(ref _executionStateText, value); }
    public string LastMessage { get => _lastMessage; private set => SetProperty(ref _lastMessage, value); }

    /// <summary>
    /// Clears the outcome and message of any earlier run before a new one starts.
    /// </summary>
    internal void MarkBusy()
    {
        IsBusy = true;
        IsSuccess = false;
        IsFailure = false;
        ExecutionStateText = "繁忙";
        LastMessage = string.Empty;
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// After this call exactly one of IsSuccess and IsFailure is true, and IsBusy is false.
    /// </summary>
    internal void MarkCompleted(bool success, string message)
    {
        IsBusy = false;
        IsSuccess = success;
        IsFailure = !success;
        ExecutionStateText = success ? "成功" : "失败";
        LastMessage = message;
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Changes only the two texts and leaves every flag as it is, so the row is not shown as busy,
    /// succeeded or failed.
    /// </summary>
    protected void MarkUnavailable(string message)
    {
        ExecutionStateText = message;
        LastMessage = message;
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Each subclass raises PropertyChanged for its live device readings here.
    /// </summary>
    public abstract void NotifyFeedback();
}

/// <summary>真空泵启动与停止命令调试项。</summary>
public sealed class PumpDebugItem : AtomicDeviceItem
{
    private readonly AtomicCapabilityDebugViewModel _owner;
    private readonly IVacPump _pump;

    public PumpDebugItem(AtomicCapabilityDebugViewModel owner, IVacPump pump)
        : base(pump.Reference)
    {
        _owner = owner;
        _pump = pump;
        // Like the cylinder commands, start and stop have no CanExecute, so they can be invoked
        // while busy.
        StartCommand = new RelayCommand(_ => _owner.Run(this, DisplayName + "：启动", Reference, ct => _pump.StartAsync(ct)));
        StopCommand = new RelayCommand(_ => _owner.Run(this, DisplayName + "：停止", Reference, ct => _pump.StopAsync(ct)));
    }

    public string Key => _pump.Key;
    public string DisplayName => _pump.DisplayName;
    public string StateText => _pump.State.ToString();
    public bool IsRunning => _pump.IsRunning;
    public ICommand StartCommand { get; }
    public ICommand StopCommand { get; }
    public override void NotifyFeedback() { OnPropertyChanged(nameof(StateText)); OnPropertyChanged(nameof(IsRunning)); }
}

/// <summary>工艺阀打开与关闭命令调试项。</summary>
public sealed class ValveDebugItem : AtomicDeviceItem
{
    private readonly AtomicCapabilityDebugViewModel _owner;
    private readonly IProcessValve _valve;

    public ValveDebugItem(AtomicCapabilityDebugViewModel owner, IProcessValve valve)
        : base(valve.Reference)
    {
        _owner = owner;
        _valve = valve;
        OpenCommand = new RelayCommand(_ => _owner.Run(this, DisplayName + "：打开", Reference, ct => _valve.OpenAsync(ct)));
        CloseCommand = new RelayCommand(_ => _owner.Run(this, DisplayName + "：关闭", Reference, ct => _valve.CloseAsync(ct)));
    }

    public string Key => _valve.Key;
    public string DisplayName => _valve.DisplayName;
    public string StateText => _valve.State.ToString();
    public bool IsOpen => _valve.IsOpen;
    public ICommand OpenCommand { get; }
    public ICommand CloseCommand { get; }
    public override void NotifyFeedback() { OnPropertyChanged(nameof(StateText)); OnPropertyChanged(nameof(IsOpen)); }
}

/// <summary>质量流量控制器流量设定与关闭命令调试项。</summary>
public sealed class MfcDebugItem : AtomicDeviceItem
{
    private readonly AtomicCapabilityDebugViewModel _owner;
    private readonly IMassFlowCtrl _mfc;
    /// <summary>
    /// Edit buffer for the flow to send, seeded from the device's requested flow and not
    /// overwritten by later feedback.
    /// </summary>
    private double _targetSccm;

    public MfcDebugItem(AtomicCapabilityDebugViewModel owner, IMassFlowCtrl mfc)
        : base(mfc.Reference)
    {
        _owner = owner;
        _mfc = mfc;
        _targetSccm = mfc.RequestedFlow.Sccm;
        // TargetSccm is read when the command runs, not when it is built, and negatives are
        // clamped to zero, so -5 is sent as 0.
        SetFlowCommand = new RelayCommand(_ => _owner.Run(this, DisplayName + "：设定流量", Reference, ct => _mfc.SetFlowAsync(new FlowRate(Math.Max(0, TargetSccm)), ct)));
        CloseCommand = new RelayCommand(_ => _owner.Run(this, DisplayName + "：关闭", Reference, ct => _mfc.CloseAsync(ct)));
    }

    public string Key => _mfc.Key;
    public string DisplayName => _mfc.DisplayName;
    public double RequestedSccm => _mfc.RequestedFlow.Sccm;
    public double ActualSccm => _mfc.ActualFlow.Sccm;
    public double MaximumSccm => _mfc.MaximumFlow.Sccm;
    public bool IsValveOpen => _mfc.IsValveOpen;
    public double TargetSccm { get => _targetSccm; set => SetProperty(ref _targetSccm, value); }
    public ICommand SetFlowCommand { get; }
    public ICommand CloseCommand { get; }
    /// <summary>
    /// Raises only the live readings, never TargetSccm, so a value the user is typing is kept.
    /// </summary>
    public override void NotifyFeedback() { OnPropertyChanged(nameof(RequestedSccm)); OnPropertyChanged(nameof(ActualSccm)); OnPropertyChanged(nameof(IsValveOpen)); }
}

/// <summary>压力控制器模式、开度和压力设定命令调试项。</summary>
public sealed class ApcDebugItem : AtomicDeviceItem
{
    private readonly AtomicCapabilityDebugViewModel _owner;
    private readonly IPressureCtrl _apc;
    /// <summary>
    /// These three edit buffers are copied from the controller once at construction and are not
    /// resynced by NotifyFeedback.
    /// </summary>
    private PressureCtrlMode _selectedMode;
    private double _targetPosition;
    private double _targetPressurePa;

    public ApcDebugItem(AtomicCapabilityDebugViewModel owner, IPressureCtrl apc)
        : base(apc.Reference)
    {
        _owner = owner;
        _apc = apc;
        _selectedMode = apc.Mode;
        _targetPosition = apc.PositionPercent;
        _targetPressurePa = apc.PressureSetpoint.Pascal;
        SetModeCommand = new RelayCommand(_ => _owner.Run(this, DisplayName + "：切换模式", Reference, ct => _apc.SetModeAsync(SelectedMode, ct)));
        // The position is sent as entered, with no clamping in this class.
        SetPositionCommand = new RelayCommand(_ => _owner.Run(this, DisplayName + "：设定开度", Reference, ct => _apc.SetPositionAsync(TargetPosition, ct)));
        // The pressure is wrapped as pascals exactly as entered.
        SetPressureCommand = new RelayCommand(_ => _owner.Run(this, DisplayName + "：设定压力", Reference, ct => _apc.SetPressureAsync(new Pressure(TargetPressurePa), ct)));
    }

    public string Key => _apc.Key;
    public string DisplayName => _apc.DisplayName;
    public string ModeText => _apc.Mode.ToString();
    public double PositionPercent => _apc.PositionPercent;
    public double PressureSetpointPa => _apc.PressureSetpoint.Pascal;
    public PressureCtrlMode SelectedMode { get => _selectedMode; set => SetProperty(ref _selectedMode, value); }
    public double TargetPosition { get => _targetPosition; set => SetProperty(ref _targetPosition, value); }
    public double TargetPressurePa { get => _targetPressurePa; set => SetProperty(ref _targetPressurePa, value); }
    public ICommand SetModeCommand { get; }
    public ICommand SetPositionCommand { get; }
    public ICommand SetPressureCommand { get; }
    /// <summary>
    /// Re-raises the device readings only; SelectedMode and the targets keep the user's input.
    /// </summary>
    public override void NotifyFeedback() { OnPropertyChanged(nameof(ModeText)); OnPropertyChanged(nameof(PositionPercent)); OnPropertyChanged(nameof(PressureSetpointPa)); }
}

/// <summary>等离子电源功率、启用和关闭命令调试项。</summary>
public sealed class PlasmaDebugItem : AtomicDeviceItem
{
    private readonly AtomicCapabilityDebugViewModel _owner;
    private readonly IPlasmaPowerSupply _supply;
    private double _targetWatts;

    public PlasmaDebugItem(AtomicCapabilityDebugViewModel owner, IPlasmaPowerSupply supply)
        : base(supply.Reference)
    {
        _owner = owner;
        _supply = supply;
        // Seeded from the requested power, then left to the user.
        _targetWatts = supply.RequestedPower.Watts;
        // Negative wattage is clamped to zero before sending, so -100 becomes 0.
        SetPowerCommand = new RelayCommand(_ => _owner.Run(this, DisplayName + "：设定功率", Reference, ct => _supply.SetPowerAsync(new Power(Math.Max(0, TargetWatts)), ct)));
        EnableCommand = new RelayCommand(_ => _owner.Run(this, DisplayName + "：启用", Reference, ct => _supply.EnableAsync(ct)));
        DisableCommand = new RelayCommand(_ => _owner.Run(this, DisplayName + "：关闭", Reference, ct => _supply.DisableAsync(ct)));
    }

    public string Key => _supply.Key.Value;
    public string DisplayName => _supply.DisplayName;
    public string StateText => _supply.State.ToString();
    public double RequestedW => _supply.RequestedPower.Watts;
    public double ActualW => _supply.ActualPower.Watts;
    public double ReflectedW => _supply.ReflectedPower.Watts;
    /// <summary>
    /// True for every supply state except InterlockFault.
    /// </summary>
    public bool InterlockOk => _supply.State != PlasmaPowerSupplyState.InterlockFault;
    public double TargetWatts { get => _targetWatts; set => SetProperty(ref _targetWatts, value); }
    public ICommand SetPowerCommand { get; }
    public ICommand EnableCommand { get; }
    public ICommand DisableCommand { get; }
    public override void NotifyFeedback() { OnPropertyChanged(nameof(StateText)); OnPropertyChanged(nameof(RequestedW)); OnPropertyChanged(nameof(ActualW)); OnPropertyChanged(nameof(ReflectedW)); OnPropertyChanged(nameof(InterlockOk)); }
}
