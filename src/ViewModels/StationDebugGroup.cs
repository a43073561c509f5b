/*
 * Sorts one station's debug items into observable lists for inputs, outputs, axes and actions.
 * AddIo routes each IO item by its Kind and numbers it within its list.
 */
using System.Collections.ObjectModel;

namespace Plugin.Platform.Equipment.ViewModels;

public sealed class StationDebugGroup
{
    public StationDebugGroup(string key, string name, string stateText)
    {
        Key = key;
        // A blank or whitespace-only name falls back to the key, so Header is never blank unless
        // the key is.
        Name = string.IsNullOrWhiteSpace(name) ? key : name;
        StateText = stateText;
    }

    public string Key { get; }
    public string Name { get; }
    public string StateText { get; }
    public string Header => Name;
    public ObservableCollection<IoDebugItem> DigitalInputs { get; } = [];
    public ObservableCollection<IoDebugItem> DigitalOutputs { get; } = [];
    public ObservableCollection<IoDebugItem> AnalogInputs { get; } = [];
    public ObservableCollection<IoDebugItem> AnalogOutputs { get; } = [];
    public ObservableCollection<AxisDebugItem> Axes { get; } = [];
    public ObservableCollection<EquipmentActionDebugItem> EquipmentActions { get; } = [];
    public ObservableCollection<AtomicDeviceItem> Actions { get; } = [];
    /// <summary>
    /// Rebuilt on every enumeration, so it always reflects current contents, in DI, DO, AI, AO
    /// order.
    /// </summary>
    public IEnumerable<IoDebugItem> Ios => DigitalInputs.Concat(DigitalOutputs).Concat(AnalogInputs).Concat(AnalogOutputs);

    public void AddIo(IoDebugItem item)
    {
        // Matching is case-sensitive; any other Kind, such as "di" or null, goes to DigitalInputs.
        var collection = item.Kind switch
        {
            "DI" => DigitalInputs,
            "DO" => DigitalOutputs,
            "AI" => AnalogInputs,
            "AO" => AnalogOutputs,
            _ => DigitalInputs,
        };

        // Count is read before Add, giving a zero-based position within this list only: the third
        // AO item gets 2.
        item.Index = collection.Count;
        collection.Add(item);
    }
}
