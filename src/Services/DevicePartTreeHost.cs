using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Maintenance;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Equipment.Services;

/// <summary>
/// Holds the part tree built for the current equipment model and initializes its parts on the
/// platform's hardware runtime.
/// </summary>
[Singleton]
[Singleton<IDevicePartTree>]
public sealed class DevicePartTreeHost : IDevicePartTree
{
    private readonly IActiveMachineDefinition _definition;
    private readonly PartTreeBuilder _builder;
    private readonly IPartTypeRegistry _types;
    private readonly IHardwareUsageRecorder _usageRecorder;
    private readonly Lazy<IHardwareRuntime> _hardware;
    private readonly IAlarmSystem? _alarms;
    private readonly ILogService? _logger;
    private volatile PartTreeBuildResult? _build;

    public DevicePartTreeHost(
        IActiveMachineDefinition definition,
        PartTreeBuilder builder,
        IPartTypeRegistry types,
        IHardwareUsageRecorder usageRecorder,
        Lazy<IHardwareRuntime> hardware,
        IAlarmSystem? alarms = null,
        ILogService? logger = null)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        _builder = builder ?? throw new ArgumentNullException(nameof(builder));
        _types = types ?? throw new ArgumentNullException(nameof(types));
        _usageRecorder = usageRecorder ?? throw new ArgumentNullException(nameof(usageRecorder));
        _hardware = hardware ?? throw new ArgumentNullException(nameof(hardware));
        _alarms = alarms;
        _logger = logger;
    }

    public PartTree? Tree => _build?.Tree;

    public BindingValidationReport? Report => _build?.Report;

    /// <summary>
    /// Builds the parts of the active equipment options; the binding gate alarm is raised when the
    /// report has errors and cleared when it passes.
    /// </summary>
    public void BuildTopology(IEquipment equipment)
    {
        ArgumentNullException.ThrowIfNull(equipment);
        var options = _definition.Capture().Equipment
            ?? throw new InvalidOperationException("活动机型定义缺少 Equipment 配置。");
        var build = _builder.Build(options, _types, _usageRecorder);
        _build = build;
        BindingGateAlarm.Publish(_alarms, _logger, build.Report);
        _logger?.Info($"Equipment '{equipment.Name}' 部件树已构建：{build.Tree.All().Count()} 个部件，{build.Report.Summary()}");
    }

    /// <summary>
    /// Parts that already carry a configuration failure are left uninitialized; their issues are in
    /// the build report. Every other part that fails to initialize adds an error issue, and the
    /// binding gate alarm follows the resulting report.
    /// </summary>
    public BindingValidationReport InitializeParts()
    {
        var build = _build ?? throw new InvalidOperationException("部件树尚未构建，请先初始化 EquipmentSystem。");
        var issues = build.Report.Issues.ToList();
        foreach (var part in build.Tree.All())
        {
            if (part.IsInitialized || part.ConfigurationFailure is not null)
                continue;
            try
            {
                part.Initialize(_hardware.Value);
            }
            catch (Exception exception)
            {
                issues.Add(new BindingValidationIssue("E6", part.Path, BindingValidationSeverity.Error, "部件初始化失败：" + exception.Message));
            }
        }
        var report = new BindingValidationReport(issues);
        BindingGateAlarm.Publish(_alarms, _logger, report);
        return report;
    }
}
