/*
 * Brings the equipment participant up in two phases. InitializeAsync forces each lazily resolved
 * service, failing fast when a required one resolves to null, and awaits the equipment system's
 * own initialization. StartAsync then requires the motion runtime to report itself initialized,
 * runs the part tree precheck and refreshes part-variable sync. Both phases abort by throwing
 * InvalidOperationException, while the ready and stop steps do nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Variable.Abstractions;
using Plugin.Platform.Equipment.Services;
using Plugin.Platform.Equipment.ViewModels;
using Plugin.Platform.Equipment.Views;

namespace Plugin.Platform.Equipment;

internal sealed class EquipmentRuntimeParticipant(
    Lazy<IVariableEditor> variableEditor,
    Lazy<DevicePartTreeHost> partTreeHost,
    Lazy<IEquipmentSystem> equipmentSystem,
    Lazy<OnlineInteractionSync> onlineInteractionSync,
    Lazy<PartVariableSyncService> partVariableSync,
    Lazy<IMotionRuntimeService> motionRuntime,
    ILogService logger) : IBravaniaRuntimeParticipant
{
    public RuntimeParticipantDescriptor Descriptor { get; } = new(
        "Plugin.Platform.Equipment",
        "设备资源树服务",
        RuntimeCriticality.HardCritical,
        ["Plugin.Platform.Motion", "Plugin.Platform.Variable"]);

    public async Task InitializeAsync(CancellationToken ct)
    {
        // The variable editor is optional: a null value skips the prefix registration instead of
        // failing.
        variableEditor.Value?.RegisterPrefix("Equipment/", Descriptor.Id);
        _ = partTreeHost.Value ?? throw new InvalidOperationException("DevicePartTreeHost 未注册。");
        var equipment = equipmentSystem.Value ?? throw new InvalidOperationException("IEquipmentSystem 未注册。");
        // Awaited before the two sync services are forced, so they are resolved only after the
        // equipment system has initialized.
        await equipment.InitializeAsync(ct).ConfigureAwait(false);
        _ = onlineInteractionSync.Value ?? throw new InvalidOperationException("OnlineInteractionSync 未注册。");
        _ = partVariableSync.Value ?? throw new InvalidOperationException("PartVariableSyncService 未注册。");
        logger.Info("EquipmentSystem 初始化完成");
    }

    public Task StartAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var motion = motionRuntime.Value;
        if (!motion.IsInitialized)
            throw new InvalidOperationException("Motion 尚未就绪，部件不能初始化：" + motion.InitializationError);

        // Any error in the precheck report stops startup, and variable sync is refreshed only
        // after the parts have passed.
        var report = partTreeHost.Value.InitializeParts();
        if (report.HasErrors)
            throw new InvalidOperationException("设备部件预检失败：" + report.Summary());
        partVariableSync.Value.Refresh();
        logger.Info("Equipment：部件资源及递归依赖初始化完成");
        return Task.CompletedTask;
    }
    public Task OnApplicationReadyAsync(CancellationToken ct) => Task.CompletedTask;
    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
