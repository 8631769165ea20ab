/*
 * Edits the spacing table that ChartViewModelNew holds statically, using an Avalonia window. A
 * slider selects a position in SpacingIndexes, and the key at that position picks one list of int
 * arrays from SpacingDict. RefreshJson shows that list as indented JSON in a text box. User edits
 * to the text are parsed back into that dictionary entry, and the owning chart's view model is
 * then nudged to refresh. Import and export replace or save the whole dictionary through file
 * pickers. ThickViewModel wraps an int shown in pixels, with equality based on its value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using SpanJson;
using TradeApp.ViewModels.Docking.Documents;
using JsonSerializer = SpanJson.JsonSerializer;


namespace TradeApp.Windows.ChartNew;
public partial class SpacingEditorWindow : Window
{
    /// <summary>
    /// Chart whose view model is nudged after an edit is applied; it stays null when the
    /// parameterless constructor is used, which TryApplyJson tolerates.
    /// </summary>
    private readonly ChartWindowNew _chart;
    /// <summary>
    /// Set while RefreshJson writes the text box, so OnTextChanged does not parse text the window
    /// itself produced.
    /// </summary>
    private bool _updating;
    private int _timeBarWidth = 1;
    /// <summary>
    /// Set for the whole TimeBarWidth setter, so text changes it causes are not applied back as
    /// edits.
    /// </summary>
    private bool muted;

    public SpacingEditorWindow()
    {
        InitializeComponent();
    }
    // Expose time bar width slider value
    public int TimeBarWidth
    {
        get => _timeBarWidth;
        set
        {
            if (value == _timeBarWidth) return;
            muted = true;
            _timeBarWidth = value;
            // Shows the dictionary key at the selected position, e.g. width 3 shows
            // SpacingIndexes[3]; the slider maximum keeps the position within range.
            WidthValue.Text = ChartViewModelNew.SpacingIndexes is null ? string.Empty : ChartViewModelNew.SpacingIndexes![_timeBarWidth].ToString(System.Globalization.CultureInfo.InvariantCulture);
            RefreshJson();
            muted = false;
        }
    }

    public SpacingEditorWindow(ChartWindowNew chart)
    {
        InitializeComponent();
        _chart = chart;
        
        // Wire events
        JsonBox.PropertyChanged += OnTextChanged;
        ImportButton.Click += OnImportClicked;
        ExportButton.Click += OnExportClicked;
        // The slider value is truncated to an int, and the setter ignores repeats of the same
        // width.
        ValueSlider.PropertyChanged += (s, a) => 
            { if (a.Property.Name == "Value") TimeBarWidth = (int)ValueSlider.Value; };

        // Set slider maximum
        if (ChartViewModelNew.SpacingIndexes != null)
        {
            // Count minus one makes each slider position a valid index; with no index list the
            // slider keeps its markup maximum.
            ValueSlider.Maximum = ChartViewModelNew.SpacingIndexes.Count - 1;
        }

        // Initial load
        RefreshJson();
    }

    /// <summary>
    /// SpanJson output is compact, so it is reparsed into a JsonNode only to rewrite it indented
    /// for the text box.
    /// </summary>
    private void RefreshJson()
    {
        _updating = true;
        if (ChartViewModelNew.SpacingIndexes != null)
        {
            // Get current time-pair list and serialize to JSON
            var jsonNode = JsonNode.Parse(JsonSerializer.Generic.Utf16.Serialize(
                ChartViewModelNew.SpacingDict![ChartViewModelNew.SpacingIndexes[TimeBarWidth]]));
            JsonBox.Text = jsonNode!.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }
        _updating = false;
    }

    private async void OnImportClicked(object? sender, RoutedEventArgs e)
    {
        // Import JSON file
        var openOptions = new FilePickerOpenOptions
        {
            Title = "Import JSON file",
            FileTypeFilter =
            [
                new FilePickerFileType("JSON files") { Patterns = ["*.json"] }
            ],
            AllowMultiple = false
        };

        var files = await StorageProvider.OpenFilePickerAsync(openOptions);
        var paths = files.Select(file => file.Path.LocalPath).ToArray();

        if (paths?.Length > 0)
        {
            try
            {
                // The file must hold an object with int keys mapping to arrays of int arrays;
                // malformed input throws and ends up in the status text.
                var imported = JsonSerializer.Generic.Utf16.Deserialize<Dictionary<int, List<int[]>>>
                    (File.ReadAllText(paths[0]));
                ChartViewModelNew.SpacingDict = imported;

                // Update slider max if needed
                if (ChartViewModelNew.SpacingIndexes != null)
                {
                    // Reread after the assignment so the slider range follows the index list as it
                    // stands after the import.
                    ValueSlider.Maximum = ChartViewModelNew.SpacingIndexes.Count - 1;
                }

                RefreshJson();
                StatusText.Text = $"Imported JSON from {paths[0]}";

            }
            catch (Exception ex)
            {
                StatusText.Text = $"Import error: {ex.Message}";
            }
        }
    }

    private async void OnExportClicked(object? sender, RoutedEventArgs e)
    {
        // Export JSON file
        var saveOptions = new FilePickerSaveOptions
        {
            Title = "Export JSON file",
            DefaultExtension = "json",
            FileTypeChoices =
            [
                new FilePickerFileType("JSON files") { Patterns = ["*.json"] }
            ]
        };

        var file = await StorageProvider.SaveFilePickerAsync(saveOptions);
        var path = file?.Path.LocalPath;

        if (!string.IsNullOrEmpty(path))
        {
            try
            {
                // Writes the whole dictionary in compact form, the same shape the import reads,
                // not just the entry shown in the text box.
                string json = JsonSerializer.Generic.Utf16.Serialize(ChartViewModelNew.SpacingDict);
                File.WriteAllText(path, json);
                StatusText.Text = $"Exported JSON to {path}";

            }
            catch (Exception ex)
            {
                StatusText.Text = $"Export error: {ex.Message}";
            }
        }
    }

    private void OnTextChanged(object? s, AvaloniaPropertyChangedEventArgs a)
    {
        if (muted) return;
        // Only Text changes pass; other property notifications from the box are ignored.
        if (a.Property.Name != nameof(TextBox.Text)) return;
        if (_updating) return;
        TryApplyJson();
    }

    private void TryApplyJson()
    {
        try
        {
            if (JsonBox.Text != null)
            {
                // The box holds only the selected entry, so it parses as a list; invalid JSON
                // throws, leaves the dictionary unchanged and turns the status red.
                var tmp = JsonSerializer.Generic.Utf16.Deserialize<List<int[]>>(JsonBox.Text);
                if (tmp is null) throw new Exception("Parsed null");
                if (ChartViewModelNew.SpacingIndexes != null)
                {
                    ChartViewModelNew.SpacingDict[ChartViewModelNew.SpacingIndexes[TimeBarWidth]] = tmp; // update in-memory
                }
                ChartViewModelNew.SpacingDict = ChartViewModelNew.SpacingDict; // trigger static setter
            }
            var viewModel = _chart?.ViewModel;
            if (viewModel != null)
            {
                viewModel.SpacingIndex = 0; // activates refresh
            }

            StatusText.Text = "OK";
            StatusText.Foreground = Avalonia.Media.Brushes.LimeGreen;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            StatusText.Foreground = Avalonia.Media.Brushes.Red;
        }
    }
}

internal sealed class ThickViewModel
{
    public ThickViewModel(int i)
    {
        Value = i;
    }

    public int Value { get; set; }

    /// <summary>
    /// Renders a value of 5 as "5px".
    /// </summary>
    public override string ToString() => $"{Value}px";

    /// <summary>
    /// Hashing on Value matches Equals, so two instances with the same width behave as one key.
    /// </summary>
    public override int GetHashCode() => Value.GetHashCode();

    public override bool Equals(object? obj)
    {
        if (obj is ThickViewModel other)
        {
            return other.Value.Equals(Value);
        }
        // Objects of any other type fall back to reference equality.
        return base.Equals(obj);
    }
}
