/*
 * Picks one or several part references by path, reading and writing them as a semicolon-separated
 * string. The _selected set holds the selection across searches. RememberSelection folds the
 * list's current selection into it before each refilter and on confirm. RefreshChoices then
 * rebuilds the visible list and reselects the rows whose paths are in the set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Plugin.Platform.Equipment.Views;

/// <summary>设备部件互相引用选择窗口。单值和多值沿用既有函数签名，文本协议也保持分号分隔。</summary>
public partial class PartReferencePickerDialog
{
    private readonly IReadOnlyList<PartReferenceChoice> _choices;
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);
    private readonly ObservableCollection<PartReferenceChoice> _visible = [];
    public string SelectedPaths { get; private set; } = string.Empty;

    internal PartReferencePickerDialog(
        IReadOnlyList<PartReferenceChoice> choices,
        string current,
        bool multiple,
        string title)
    {
        _choices = choices;
        // Blank and whitespace entries are dropped, so "A; B;;" yields the paths A and B.
        foreach (string item in current.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            _selected.Add(item);
        InitializeComponent();
        Title = title;
        PartList.SelectionMode = multiple ? SelectionMode.Extended : SelectionMode.Single;
        PartList.ItemsSource = _visible;
        RefreshChoices();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (PartList is null)
            return;
        RememberSelection();
        RefreshChoices();
    }

    /// <summary>
    /// Only paths currently visible are replaced, so selections hidden by the filter survive; e.g.
    /// with A and B selected and only A visible, deselecting A leaves B. In single mode a selected
    /// row first discards all earlier picks.
    /// </summary>
    private void RememberSelection()
    {
        if (PartList.SelectionMode == SelectionMode.Single && PartList.SelectedItem is not null)
            _selected.Clear();
        foreach (PartReferenceChoice choice in _visible)
            _selected.Remove(choice.Path);
        foreach (PartReferenceChoice choice in PartList.SelectedItems)
            _selected.Add(choice.Path);
    }

    private void RefreshChoices()
    {
        string search = SearchBox.Text.Trim();
        _visible.Clear();
        foreach (PartReferenceChoice choice in _choices)
        {
            if (search.Length == 0 ||
                choice.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                choice.Path.Contains(search, StringComparison.OrdinalIgnoreCase))
                _visible.Add(choice);
        }
        foreach (PartReferenceChoice choice in _visible)
        {
            if (!_selected.Contains(choice.Path))
                continue;
            if (PartList.SelectionMode == SelectionMode.Single)
                PartList.SelectedItem = choice;
            else
                PartList.SelectedItems.Add(choice);
        }
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        RememberSelection();
        List<string> paths = [];
        // Output follows the order of the choices, not the click order, and drops current paths
        // that match no choice.
        foreach (PartReferenceChoice choice in _choices)
        {
            if (_selected.Contains(choice.Path))
                paths.Add(choice.Path);
        }
        SelectedPaths = string.Join(';', paths);
        DialogResult = true;
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        // Clearing closes with an empty string and DialogResult true.
        SelectedPaths = string.Empty;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
