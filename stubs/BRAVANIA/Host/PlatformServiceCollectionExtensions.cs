// Stand-in for the BRAVANIA platform's composition: registers every platform service stand-in the plug-in consumes.
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Hardware;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Maintenance;
using BRAVANIA.Equipment.Operation;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Plugin.SDK.Behavior;
using BRAVANIA.Safety.Abstractions;
using BRAVANIA.Variable.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;

namespace BRAVANIA.Host;

public static class PlatformServiceCollectionExtensions
{
    /// <summary>
    /// Registers the platform stand-ins as singletons. Concrete stand-ins are reachable as themselves and
    /// through their interfaces (same instance). <c>ivk:Sim:</c> endpoints resolve through a registered
    /// <c>Func&lt;HardwareResourceKeyKind, string, object?&gt;</c>, if any.
    /// </summary>
    public static IServiceCollection AddBravaniaPlatform(this IServiceCollection services, string machinePath, string flowsPath, string stateRoot)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(machinePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(flowsPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(stateRoot);

        services.AddShared<ConsoleLogService, ILogService>();
        services.AddShared<JsonFileStore, IJsonStore>();
        services.AddShared<StatePathService, IStoragePathService>(_ => new StatePathService(stateRoot));
        services.AddShared<InMemoryAlarmSystem, IAlarmSystem>();
        services.AddShared<InMemoryVariableEditor, IVariableEditor>();
        services.AddShared<JsonMachineDefinition, IActiveMachineDefinition>(_ => new JsonMachineDefinition(machinePath));
        services.AddSingleton<IMachineDocument>(sp => sp.GetRequiredService<JsonMachineDefinition>());
        services.AddShared<SimulatedMotionRuntime, IMotionRuntimeService>(
            sp => new SimulatedMotionRuntime(sp.GetRequiredService<JsonMachineDefinition>().Capture().Motion));
        services.AddSingleton<IHardwareRuntime>(sp => sp.GetRequiredService<SimulatedMotionRuntime>());
        services.AddShared<SimulatedEndpointDirectory, IEndpointDirectory>(sp => new SimulatedEndpointDirectory(
            sp.GetRequiredService<SimulatedMotionRuntime>(),
            sp.GetService<Func<HardwareResourceKeyKind, string, object?>>() ?? ((_, _) => null)));
        services.AddShared<PartTypeRegistry, IPartTypeRegistry>();
        services.AddShared<DriverRegistry, IDriverRegistry>();
        services.AddShared<OperationGate, IOperationGate>();
        services.AddShared<EmergencyStopLatch, IEmergencyStopLatch>();
        services.AddShared<EmergencyStopActuator, IEmergencyStopActuator>();
        services.AddShared<HardwareUsageRecorder, IHardwareUsageRecorder>();
        services.AddShared<SystemProfileSnapshotProvider, IConfigurationSnapshotProvider>();
        services.AddShared<PlatformCapabilitySnapshotProvider, IConfigurationSnapshotProvider>();
        services.AddShared<JsonFlowProjectHost, IFlowProjectHost>(_ => new JsonFlowProjectHost(flowsPath));
        services.AddShared<SimulatedFlowSystem, IFlowSystem>();
        services.AddShared<FlowProjectActivationService, IFlowProjectActivationService>();
        services.AddShared<EventAggregator, IEventAggregator>();
        services.AddShared<HostMachineDef, IFlowProjectTemplateProvider>(sp =>
        {
            var machineType = sp.GetRequiredService<JsonMachineDefinition>().Capture().MachineType;
            return new HostMachineDef(machineType, machineType, "1.0");
        });
        return services;
    }

    private static void AddShared<TConcrete, TService>(this IServiceCollection services)
        where TConcrete : class, TService where TService : class
    {
        services.AddSingleton<TConcrete>();
        services.AddSingleton<TService>(sp => sp.GetRequiredService<TConcrete>());
    }

    private static void AddShared<TConcrete, TService>(this IServiceCollection services, Func<IServiceProvider, TConcrete> create)
        where TConcrete : class, TService where TService : class
    {
        services.AddSingleton(create);
        services.AddSingleton<TService>(sp => sp.GetRequiredService<TConcrete>());
    }
}
