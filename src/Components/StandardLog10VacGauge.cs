/*
 * Converts the voltage on one analog input into a pressure in pascals with P = 10^(V − 3).
 * OnInitialize must bind Signal before Raw, Pressure or IsValid are read. IsValid covers this by
 * returning false until the part is initialized, and it turns any exception from the conversion
 * into false.
 */
using System;
using BRAVANIA.Equipment.Capabilities;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Motion.Abstractions;

namespace Plugin.Platform.Equipment.Components;

/// <summary>
/// 对数型真空计部件。
/// 读取 BRAVANIA.Motion.Abstractions.IAnalogInput 提供的电压，
/// 按 log10 公式转换为 BRAVANIA.Equipment.Capabilities.Pressure。
/// </summary>
public sealed class StandardLog10VacGauge : PartBase, IVacGauge
{
    /// <summary>log10 公式指数偏移值。</summary>
    private const double ExponentOffset = 3d;

    /// <summary>
    /// 初始化时使用 BRAVANIA.Motion.Abstractions.IHardwareRuntime 绑定硬件端口句柄。
    /// 这样可以保证运行时实例与配置中的硬件解耦。
    /// </summary>
    protected override void OnInitialize()
    {
        // Signal is a required port, looked up with GetPortKey.
        Signal = Hardware.GetAnalogInput(GetPortKey(nameof(Signal)));
    }

    /// <summary>
    /// 获取真空计模拟量输入。由 BRAVANIA.Motion.Abstractions.IAnalogInput 提供。
    /// </summary>
    public IAnalogInput Signal { get; private set; } = null!;

    /// <summary>
    /// 获取真空计原始电压读数；单位为伏特。
    /// </summary>
    public double Raw => Signal.Read();

    /// <summary>
    /// 获取按 log10 公式换算的真空压力值；单位为帕斯卡。
    /// </summary>
    public Pressure Pressure
    {
        get
        {
            var voltage = Raw;
            // Zero or negative voltages throw, although the formula itself would give 0.001 Pa at
            // 0 V.
            if (voltage <= 0)
            {
                throw new InvalidOperationException($"真空计 {DisplayName} 电压无效：{voltage} V。");
            }

            // Each volt is one decade: 3 V gives 10^0 = 1 Pa, 5 V gives 100 Pa and 1 V gives 0.01
            // Pa.
            var pressurePascal = Math.Pow(10, voltage - ExponentOffset);
            // Above about 311 V the power overflows to infinity, and a NaN voltage passes the
            // check above and yields NaN; both throw here.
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

            // Each IsValid call reads the analog input once through Pressure. The catch turns any
            // exception, including one from Signal.Read, into false.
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
