/*
 * Rows for an IO and axis debug grid, each holding an optional hardware handle or axis together
 * with an optional load error. The constructor picks the display name once, from the configured
 * name, the handle or axis name, or the key. NotifyFeedback polls the device, updates the text and
 * flag properties, and turns any exception into a failure text instead of throwing. LevelText is
 * derived and re-raised whenever IsLevelHigh, IsAvailable or ValueText actually changes.
 */
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.UI.Foundation.Mvvm;

namespace Plugin.Platform.Equipment.ViewModels;

/// <summary>一行 IO 调试数据</summary>
public sealed class IoDebugItem : ObservableObject
{
    /// <summary>
    /// Null when the channel could not be loaded; _error then carries the reason shown in
    /// ValueText.
    /// </summary>
    private readonly IHardwareHandle? _handle;
    private bool _isActive;
    private bool _isLevelHigh;
    private bool _isAvailable;
    private readonly string? _error;
    /// <summary>
    /// Shown as "-" until the first NotifyFeedback.
    /// </summary>
    private string _valueText = "-";

    /// <summary>创建 IO 调试行</summary>
    public IoDebugItem(string kind, string key, IHardwareHandle? handle, string? error = null, string? configuredName = null)
    {
        Kind = kind;
        Key = key;
        _handle = handle;
        _error = error;
        // A configured name wins only when it is non-blank and differs from the key ignoring case;
        // key "DI01" with configured name "di01" falls through to the handle name, and then to the
        // key.
        Name = !string.IsNullOrWhiteSpace(configuredName)
            && !string.Equals(configuredName, key, StringComparison.OrdinalIgnoreCase)
            ? configuredName!
            : string.IsNullOrWhiteSpace(handle?.Name) ? key : handle!.Name;
        // Falls back to the configuration key when there is no handle.
        Code = handle?.Key ?? key;
        _isAvailable = handle is not null;
    }
    /// <summary>DO/DI 绑定序号</summary>
    public int Index { get; internal set; }
    /// <summary>DO/DI/AO/AI</summary>
    public string Kind { get; }
    /// <summary>配置 key</summary>
    public string Key { get; }
    /// <summary>句柄 key，无句柄时为配置 key</summary>
    public string Code { get; }
    /// <summary>显示名称</summary>
    public string Name { get; }
    /// <summary>数字通道是否有效</summary>
    public bool IsActive { get => _isActive; private set => SetProperty(ref _isActive, value); }
    /// <summary>数字通道物理电平是否为高</summary>
    public bool IsLevelHigh { get => _isLevelHigh; private set { if (SetProperty(ref _isLevelHigh, value)) OnPropertyChanged(nameof(LevelText)); } }
    /// <summary>当前端口是否可读取</summary>
    public bool IsAvailable { get => _isAvailable; private set { if (SetProperty(ref _isAvailable, value)) OnPropertyChanged(nameof(LevelText)); } }
    /// <summary>高低电平文本</summary>
    public string LevelText => IsAvailable && _handle is IDigitalInput or IDigitalOutput ? IsLevelHigh ? "高" : "低" : ValueText;
    /// <summary>展示值</summary>
    public string ValueText { get => _valueText; private set { if (SetProperty(ref _valueText, value)) OnPropertyChanged(nameof(LevelText)); } }

    /// <summary>读取端口并刷新展示值</summary>
    public void NotifyFeedback()
    {
        try
        {
            switch (_handle)
            {
                case IDigitalInput input:
                    IsActive = input.Read();
                    // The physical level comes from ReadLevel when the handle offers diagnostics;
                    // otherwise it is taken to equal the logical active state.
                    IsLevelHigh = (input as IDigitalSignalDiagnostics)?.ReadLevel() ?? IsActive;
                    IsAvailable = true;
                    ValueText = IsActive ? "有效" : "无效";
                    break;
                case IDigitalOutput output:
                    IsActive = output.Read();
                    IsLevelHigh = (output as IDigitalSignalDiagnostics)?.ReadLevel() ?? IsActive;
                    IsAvailable = true;
                    ValueText = IsActive ? "有效" : "无效";
                    break;
                case IAnalogInput ai:
                    // Analog rows have no level, so LevelText shows the value.
                    IsAvailable = true;
                    // Three decimals in the current culture, so 1.23456 shows as "1.235".
                    ValueText = ai.Read().ToString("F3");
                    break;
                case IAnalogOutput ao:
                    IsAvailable = true;
                    ValueText = ao.Read().ToString("F3");
                    break;
                // Reached both for a null handle and for a handle that is none of the four IO
                // types.
                default:
                    IsAvailable = false;
                    ValueText = string.IsNullOrWhiteSpace(_error) ? "未加载" : $"不可用：{_error}";
                    // Raised explicitly so LevelText refreshes even when neither IsAvailable nor
                    // ValueText changed.
                    OnPropertyChanged(nameof(LevelText));
                    break;
            }
        }
        catch (Exception ex)
        {
            // IsActive and IsLevelHigh keep their last values; only availability and the text
            // report the failure.
            IsAvailable = false;
            ValueText = $"读取失败：{ex.Message}";
            OnPropertyChanged(nameof(LevelText));
        }
    }
}
/// <summary>一行 Axis 调试数据</summary>
public sealed class AxisDebugItem : ObservableObject
{
    private readonly IMotionAxis? _axis;
    private readonly string? _error;
    private string _positionText = "-";
    private string _stateText = "-";

    /// <summary>创建 Axis 调试行</summary>
    public AxisDebugItem(string key, IMotionAxis? axis, string? error = null, string? configuredName = null)
    {
        Key = key;
        _axis = axis;
        _error = error;
        // Same name rule as IO rows: the configured name, then the axis name, then the key.
        Name = !string.IsNullOrWhiteSpace(configuredName)
            && !string.Equals(configuredName, key, StringComparison.OrdinalIgnoreCase)
            ? configuredName!
            : string.IsNullOrWhiteSpace(axis?.Name) ? key : axis!.Name;
    }
    /// <summary>配置 key</summary>
    public string Key { get; }
    /// <summary>显示名称</summary>
    public string Name { get; }
    /// <summary>当前位置</summary>
    public string PositionText { get => _positionText; private set => SetProperty(ref _positionText, value); }
    /// <summary>轴状态</summary>
    public string StateText { get => _stateText; private set => SetProperty(ref _stateText, value); }

    /// <summary>刷新轴并更新位置与状态</summary>
    public void NotifyFeedback()
    {
        try
        {
            // A missing axis reports its load error and clears the position instead of reading.
            if (_axis is null)
            {
                StateText = string.IsNullOrWhiteSpace(_error) ? "未加载" : $"不可用：{_error}";
                PositionText = "-";
                return;
            }
            // Refresh runs before the properties are read so that the position and flags are
            // current.
            _axis.Refresh();
            // For example 12.5 is shown as "12.500 mm".
            PositionText = $"{_axis.PositionMm:F3} mm";
            StateText = $"{(_axis.IsEnabled ? "使能" : "未使能")} · {(_axis.IsHomed ? "已回零" : "未回零")} · {(_axis.IsIdle ? "空闲" : "运动中")}";
        }
        catch (Exception ex)
        {
            // PositionText keeps its previous value when the read fails.
            StateText = $"读取失败：{ex.Message}";
        }
    }
}
