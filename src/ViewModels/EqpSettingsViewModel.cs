using Plugin.Platform.Equipment.Services;
using Prism.Dialogs;
using Prism.Events;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Cfg;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Plugin.SDK;

namespace Plugin.Platform.Equipment.ViewModels;

/// <summary>机器配置读取与导览下级页面共享的已加载内存服务。</summary>
public sealed class EqpSettingsServices
{
    /// <summary>机器配置文档。</summary>
    public required IMachineDocument Document { get; init; }

    /// <summary>设备组合和部件树。</summary>
    public required IEquipmentSystem Equipment { get; init; }
}

/// <summary>Eqp 编辑页编辑保存和树操作所需的已加载服务。</summary>
public sealed class EqpSettingsEditorServices
{
    /// <summary>已加载驱动目录。</summary>
    public IDriverRegistry? DriverRegistry { get; init; }

    /// <summary>模块模板提供者。</summary>
    public IEnumerable<IEqpModuleTemplateProvider>? ModuleTemplateProviders { get; init; }

    /// <summary>部件类型注册表。</summary>
    public IPartTypeRegistry? PartTypeRegistry { get; init; }

    /// <summary>部件树构建器。</summary>
    public PartTreeBuilder? PartTreeBuilder { get; init; }

    /// <summary>点位服务。</summary>
    public BRAVANIA.Motion.Abstractions.IPointService? PointService { get; init; }

    /// <summary>发布配置更改。</summary>
    public IEventAggregator? EventBus { get; init; }

    /// <summary>未保存更改跟踪器。</summary>
    public IUnsavedChangesTracker? UnsavedChanges { get; init; }

    /// <summary>显示阻断消息。</summary>
    public IDialogService? MessageDialog { get; init; }

    /// <summary>发布轻量级提示。</summary>
    public IEventAggregator? Toast { get; init; }

    /// <summary>记录导出和导入错误。</summary>
    public ILogService? Logger { get; init; }
}

/// <summary>Eqp 模板页导出和导入所需的已加载服务。</summary>
public sealed class EqpSettingsTemplateServices
{
    /// <summary>机器配置编辑器。</summary>
    public required IMachineDocument Document { get; init; }

    /// <summary>机器模板应用服务。</summary>
    public IMachineTemplateApplyService? MachineTemplateApply { get; init; }

    /// <summary>离线设备导入服务。</summary>
    public IOfflineImportService? OfflineImport { get; init; }

    /// <summary>离线工程导出服务。</summary>
    internal IOfflineEngineeringExportService? OfflineExport { get; init; }
}
