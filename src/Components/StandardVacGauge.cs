/*
 * Maps the raw analog reading linearly to pascals as Raw × _scale + _offset and exposes a validity
 * check. Both coefficients stay at 1.0 and 0.0 in the code shown, so the pressure equals the raw
 * reading. Signal must be bound by OnInitialize before any reading. IsValid returns false before
 * initialization and whenever the conversion throws.
 */
using System;
using BRAVANIA.Equipment.Capabilities;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Motion.Abstractions;

namespace Plugin.Platform.Equipment.Components;

/// <summary>
/// 通用模拟量真空计部件。
/// 读取 BRAVANIA.Motion.Abstractions.IAnalogInput 提供的读数并按线性公式转换为 BRAVANIA.Equipment.Capabilities.Pressure。
/// </summary>
public sealed class StandardVacGauge : PartBase, IVacGauge
{
    /// <summary>
    /// Linear coefficients: with _scale 2.0 and _offset 100, a raw reading of 50 would map to 2.0 ×
    /// 50 + 100 = 200 Pa.
    /// </summary>
    private double _scale = 1.0;
    private double _offset = 0.0;

    /// <summary>
    /// 初始化时使用 BRAVANIA.Motion.Abstractions.IHardwareRuntime 绑定硬件端口句柄。
    /// 这样可以保证运行时实例与配置中的硬件解耦。
    /// </summary>
    protected override void OnInitialize()
    {
        Signal = Hardware.GetAnalogInput(GetPortKey(nameof(Signal)));
    }

    /// <summary>
    /// 获取模拟量信号输入。由 BRAVANIA.Motion.Abstractions.IAnalogInput 提供。
    /// </summary>
    public IAnalogInput Signal { get; private set; } = null!;

    /// <summary>
    /// 获取真空计原始读数；单位由传感器配置决定。
    /// </summary>
    public double Raw => Signal.Read();

    /// <summary>
    /// 获取压力值；单位为帕斯卡。
    /// </summary>
    /// <exception cref="InvalidOperationException">线性映射结果无效。</exception>
    public Pressure Pressure
    {
        get
        {
            var pressurePascal = Raw * _scale + _offset;

            // Negative, NaN and infinite results throw. With the default coefficients a raw −0.5
            // gives −0.5 Pa and throws, while exactly 0 is accepted.
            if (!double.IsFinite(pressurePascal) || pressurePascal < 0)
            {
                throw new InvalidOperationException($"真空计 {DisplayName} 压力读数无效：{pressurePascal} Pa。");
            }

            return new Pressure(pressurePascal);
        }
    }

    /// <summary>
    /// 获取真空计读数有效标志。
    /// </summary>
    public bool IsValid
    {
        get
        {
            if (!IsInitialized)
            {
                return false;
            }

            // Each call reads the input once through Pressure, and any exception, including one
            // from the range check above, becomes false.
            try
            {
                var pressure = Pressure;
                return double.IsFinite(pressure.Pascal);
            }
            catch
            {
                return false;
            }
        }
    }
}
