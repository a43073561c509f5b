using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;
using MiniExcelLibs;
using Plugin.Platform.Equipment.Services;
using Prism.Events;
using Prism.Regions;
using BRAVANIA.Communication.Cfg;
using BRAVANIA.Equipment.Cfg;
using BRAVANIA.Flow.Cfg;
using BRAVANIA.Motion.Cfg;
using BRAVANIA.UI.Foundation;
using BRAVANIA.UI.Foundation.Services;

namespace Plugin.Platform.Equipment.Services;

/// <summary>
/// Severity of an offline engineering issue; only two levels exist, with Error listed first.
/// </summary>
public enum IssueSeverity
{
    Error,
    Warning
}
