/*
 * Lets the user pick one hardware endpoint from a searchable list, or clear the binding, and hands
 * the outcome back through properties. Each candidate is wrapped once in a HardwareEndpointChoice
 * with precomputed display texts, and typing in the search box rebuilds the bound FilteredChoices
 * from the full array. Confirming sets SelectedEndpoint and clearing sets ClearBinding with a null
 * endpoint. Both close with DialogResult true, so callers must read ClearBinding to tell them
 * apart.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Plugin.Platform.Equipment.Engineering;
using Plugin.Platform.Equipment.ViewModels;
using BRAVANIA.UI.Foundation;

namespace Plugin.Platform.Equipment.Views;

/// <summary>在具体数据硬件所声明的窗口上选择资源通道；
/// 视图只承载常用选择规则，真正的绑定仍通过同一个 ViewModel 命令应用。</summary>
public partial class HardwareEndpointPickerDialog : ThemedWindow
{
    /// <summary>
    /// Full candidate set, kept unchanged; every filter pass rebuilds the visible list from it.
    /// </summary>
    private readonly HardwareEndpointChoice[] _allChoices;

    internal HardwareEndpointPickerDialog(
        IReadOnlyList<HardwareEndpointOption> candidates,
        HardwareEndpointOption? current,
        string? title = null,
        string? description = null,
        bool allowClear = true)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(title))
            Title = title;
        if (!string.IsNullOrWhiteSpace(description))
            SearchBox.ToolTip = description;
        ClearBindingButton.Visibility = allowClear ? Visibility.Visible : Visibility.Collapsed;

        _allChoices = candidates.Select(endpoint => new HardwareEndpointChoice(endpoint)).ToArray();
        FilteredChoices = new(_allChoices);
        // The list binds to FilteredChoices, which is refilled in place rather than replaced, so
        // the binding stays valid. With no current binding the first candidate is preselected,
        // while a current key that matches no candidate leaves nothing selected.
        ResourceList.ItemsSource = FilteredChoices;
        // 已绑定资源需要优先定位到同名候选，避免用户再去树状目录中重新寻找。
        ResourceList.SelectedItem = current is null
            ? FilteredChoices.FirstOrDefault()
            : FilteredChoices.FirstOrDefault(choice => string.Equals(
                choice.Endpoint.ResourceKey,
                current.ResourceKey,
                StringComparison.OrdinalIgnoreCase));
        ResourceList.ScrollIntoView(ResourceList.SelectedItem);
    }

    internal ObservableCollection<HardwareEndpointChoice> FilteredChoices { get; }
    internal HardwareEndpointOption? SelectedEndpoint { get; private set; }
    internal bool ClearBinding { get; private set; }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // A null or blank search becomes empty, which Matches accepts for every choice.
        string search = SearchBox.Text?.Trim() ?? string.Empty;
        FilteredChoices.Clear();
        foreach (HardwareEndpointChoice choice in _allChoices.Where(choice => choice.Matches(search)))
            FilteredChoices.Add(choice);
    }

    private void OnResourceDoubleClick(object sender, MouseButtonEventArgs e) =>
        ConfirmSelection();

    private void OnConfirm(object sender, RoutedEventArgs e) =>
        ConfirmSelection();

    /// <summary>只负责把列表中的候选资源返回给 ViewModel；真正写入变量是由 ViewModel 执行的。</summary>
    private void ConfirmSelection()
    {
        // Without a selected row the dialog stays open and nothing is returned.
        if (ResourceList.SelectedItem is not HardwareEndpointChoice choice)
            return;
        SelectedEndpoint = choice.Endpoint;
        ClearBinding = false;
        DialogResult = true;
    }

    private void OnClearBinding(object sender, RoutedEventArgs e)
    {
        SelectedEndpoint = null;
        ClearBinding = true;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}

/// <summary>将工程资源选项投影为列表中常读的类型、资源点和地址，但不携带原始厂家配置。</summary>
internal sealed class HardwareEndpointChoice
{
    /// <summary>
    /// Display texts are computed once here, so filtering only compares strings.
    /// </summary>
    public HardwareEndpointChoice(HardwareEndpointOption endpoint)
    {
        Endpoint = endpoint;
        Category = endpoint.Category;
        ResourceText = PartPortBindingViewModel.FormatEndpointText(endpoint);
        AddressText = PartPortBindingViewModel.BuildAddressText(endpoint);
    }

    internal HardwareEndpointOption Endpoint { get; }
    public string Category { get; }
    public string ResourceText { get; }
    public string AddressText { get; }
    /// <summary>
    /// An empty search matches everything; otherwise a choice matches if any of its three texts
    /// contains the search, e.g. "do" matches a category "DO" or an address containing "Do".
    /// Category uses ordinal comparison and the other two use current-culture comparison, both
    /// ignoring case.
    /// </summary>
    public bool Matches(string search) =>
        search.Length == 0 ||
        Category.Contains(search, StringComparison.OrdinalIgnoreCase) ||
        ResourceText.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
        AddressText.Contains(search, StringComparison.CurrentCultureIgnoreCase);
}
