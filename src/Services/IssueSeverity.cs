/*
 * Defines two issue severity levels, Error and Warning.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;
using MiniExcelLibs;
using Plugin.Platform.Equipment.Services;
using Prism.Events;
using BRAVANIA.Equipment.Cfg;
using BRAVANIA.UI.Foundation;

namespace Plugin.Platform.Equipment.Services;

public enum IssueSeverity
{
    /// <summary>
    /// As the first member, Error has underlying value 0 and is the enum's default.
    /// </summary>
    Error,
    Warning
}
