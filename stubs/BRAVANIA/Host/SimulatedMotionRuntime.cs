// Stand-in for a BRAVANIA platform service (motion card / IO runtime) used by the example host and the tests.
using BRAVANIA.Core.Cfg.Options;
using BRAVANIA.Core.Enums;
using BRAVANIA.Core.Hardware;
using BRAVANIA.Motion.Abstractions;

namespace BRAVANIA.Host;

/// <summary>
/// Simulated cards: one channel per card channel of the motion configuration (keyed by the option's Key,
/// else the canonical key). Inputs are preset by the host, outputs keep what was written while the runtime is initialized.
/// </summary>
public sealed class SimulatedMotionRuntime : IMotionRuntimeService, IHardwareRuntime
{
    private readonly Dictionary<string, IHardwareHandle> _byKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(HardwareResourceKeyKind Kind, IHardwareHandle Handle)> _channels = [];

    public SimulatedMotionRuntime(MotionConfig motion)
    {
        foreach (var card in motion.Cards ?? [])
        {
            var id = card.CardId;
            AddRange(HardwareResourceKeyKind.DigitalInput, card.DiCount, card.Di, o => (o.Key, o.Name), i => HardwareResourceKeys.Io("DI", id, i),
                (o, k, n, i) => new DigitalInput(k, n, id, i, o?.Polarity == SignalPolarity.Nc));
            AddRange(HardwareResourceKeyKind.DigitalOutput, card.DoCount, card.Do, o => (o.Key, o.Name), i => HardwareResourceKeys.Io("DO", id, i),
                (o, k, n, i) => new DigitalOutput(k, n, id, i, o?.Polarity == SignalPolarity.Nc, () => IsInitialized));
            AddRange(HardwareResourceKeyKind.AnalogInput, card.AdCount, card.Ai, o => (o.Key, o.Name), i => HardwareResourceKeys.Io("AI", id, i),
                (_, k, n, i) => new AnalogInput(k, n, id, i));
            AddRange(HardwareResourceKeyKind.AnalogOutput, card.DaCount, card.Ao, o => (o.Key, o.Name), i => HardwareResourceKeys.Io("AO", id, i),
                (_, k, n, _) => new AnalogOutput(k, n));
            AddRange(HardwareResourceKeyKind.Axis, card.AxisCount, card.Axis, o => (o.Key, o.Name), i => HardwareResourceKeys.Axis(id, i),
                (_, k, n, _) => new Axis(k, n));
        }
    }

    public bool IsInitialized { get; set; } = true;
    public string? InitializationError { get; set; }

    /// <summary>Every channel in configuration order, with its kind.</summary>
    internal IReadOnlyList<(HardwareResourceKeyKind Kind, IHardwareHandle Handle)> Channels => _channels;

    public IDigitalInput GetDigitalInput(string key) => Get<IDigitalInput>(key, "数字输入");
    public IDigitalOutput GetDigitalOutput(string key) => Get<IDigitalOutput>(key, "数字输出");
    public IAnalogInput GetAnalogInput(string key) => Get<IAnalogInput>(key, "模拟输入");
    public IAnalogOutput GetAnalogOutput(string key) => Get<IAnalogOutput>(key, "模拟输出");
    public IMotionAxis GetAxis(string key) => Get<IMotionAxis>(key, "轴");

    public bool TryGetHandle(string key, out IHardwareHandle? handle) => _byKey.TryGetValue(key?.Trim() ?? "", out handle);

    /// <summary>Sets the logical value of a digital input.</summary>
    public void PresetInput(string key, bool value) => Get<DigitalInput>(key, "数字输入").Preset(value);

    /// <summary>Sets the value of an analog input or analog output.</summary>
    public void PresetAnalog(string key, double value)
    {
        switch (TryGetHandle(key, out var handle) ? handle : null)
        {
            case AnalogInput input: input.Value = value; break;
            case AnalogOutput output: output.Value = value; break;
            default: throw new InvalidOperationException($"未找到模拟通道 '{key}'。");
        }
    }

    private T Get<T>(string key, string what) where T : class
        => TryGetHandle(key, out var handle) && handle is T typed
            ? typed
            : throw new InvalidOperationException($"未找到{what} '{key}'。");

    private void AddRange<TOption>(HardwareResourceKeyKind kind, int count, List<TOption>? options,
        Func<TOption, (string? Key, string? Name)> identity, Func<int, string> canonical,
        Func<TOption?, string, string, int, IHardwareHandle> create) where TOption : class
    {
        var total = Math.Max(count, options?.Count ?? 0);
        for (var i = 0; i < total; i++)
        {
            var option = options is not null && i < options.Count ? options[i] : null;
            var (configuredKey, configuredName) = option is null ? (null, null) : identity(option);
            var key = string.IsNullOrWhiteSpace(configuredKey) ? canonical(i) : configuredKey.Trim();
            var handle = create(option, key, string.IsNullOrWhiteSpace(configuredName) ? key : configuredName, i);
            if (!_byKey.TryAdd(key, handle))
                throw new InvalidOperationException($"运动配置中的通道 Key '{key}' 重复。");
            _channels.Add((kind, handle));
        }
    }

    private sealed class DigitalInput(string key, string name, int cardId, int index, bool normallyClosed)
        : IDigitalInput, IDigitalSignalDiagnostics
    {
        private readonly bool _nc = normallyClosed;
        private volatile bool _level = normallyClosed;
        public string Key => key;
        public string Name => name;
        public int CardId => cardId;
        public int LocalIndex => index;
        public bool ReadLevel() => _level;
        public bool Read() => _level != _nc;
        public void Preset(bool value) => _level = value != _nc;

        public async Task<bool> WaitAsync(bool value, int timeoutMs, CancellationToken cancellationToken = default)
        {
            var deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (Read() == value) return true;
                if (Environment.TickCount64 >= deadline) return false;
                await Task.Delay(10, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>A write is refused (Set returns false) while the runtime reports not initialized.</summary>
    private sealed class DigitalOutput(string key, string name, int cardId, int index, bool normallyClosed, Func<bool> online)
        : IDigitalOutput, IDigitalSignalDiagnostics
    {
        private readonly bool _nc = normallyClosed;
        private volatile bool _level = normallyClosed;
        public string Key => key;
        public string Name => name;
        public int CardId => cardId;
        public int LocalIndex => index;
        public bool ReadLevel() => _level;
        public bool Read() => _level != _nc;

        public bool Set(bool value)
        {
            if (!online()) return false;
            _level = value != _nc;
            return true;
        }

        public Task<bool> SetAsync(bool value, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(Set(value));
        }
    }

    private sealed class AnalogInput(string key, string name, int cardId, int index) : IAnalogInput
    {
        public string Key => key;
        public string Name => name;
        public int CardId => cardId;
        public int LocalIndex => index;
        public double Value { get; set; }
        public double Read() => Value;
    }

    private sealed class AnalogOutput(string key, string name) : IAnalogOutput
    {
        public string Key => key;
        public string Name => name;
        public double Value { get; set; }
        public double Read() => Value;
    }

    private sealed class Axis(string key, string name) : IMotionAxis
    {
        public string Key => key;
        public string Name => name;
        public double PositionMm => 0;
        public bool IsEnabled => true;
        public bool IsHomed => true;
        public bool IsIdle => true;
        /// <summary>The simulated axis never moves, so there is no state to re-read.</summary>
        public void Refresh() { }
    }
}
