/*
 * Publishes a fixed catalogue that maps part type names to standard component classes with display
 * descriptions. Some names share a class: Valve and SolenoidValve both use StandardValve, and
 * VacGauge and SimVacMeter both use StandardVacGauge.
 */
using Plugin.Platform.Equipment.Components;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Equipment.Services;

[Singleton<IPartTypeProvider>]
public sealed class StandardComponentPartTypeProvider : IPartTypeProvider
{
    public IReadOnlyList<PartTypeDescriptor> PartTypes => Types;

    /// <summary>
    /// Static, so every instance exposes the same array. VacGaugeLog10 converts voltage to
    /// pressure, e.g. 5 V gives 10^2 = 100 Pa.
    /// </summary>
    private static readonly PartTypeDescriptor[] Types =
    [
        new("Cylinder", typeof(StandardCylinder), "标准气缸（单控/双控）"),
        new("Valve", typeof(StandardValve), "标准电磁阀"),
        new("SolenoidValve", typeof(StandardValve), "标准电磁阀"),
        new("VacPump", typeof(StandardVacPump), "标准真空泵"),
        new("VacGauge", typeof(StandardVacGauge), "标准真空计"),
        new("VacGaugeLog10", typeof(StandardLog10VacGauge), "十进制指数真空计（P(Pa) = 10^(V-3)）"),
        new("SimVacMeter", typeof(StandardVacGauge), "标准真空计")
    ];
}
