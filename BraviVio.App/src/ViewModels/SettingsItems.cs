/*
 * Holds small bindable types for the settings view. DeviceOption is a device choice displayed by
 * its name. EqBand holds a gain that is clamped and rounded, and it reports changes through a
 * callback. ConnectionCheck is a row with an observable status and level.
 */
using System.Windows.Controls;
using System.Net.Http;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraviVio.Core;
using BraviVio.Core.Models;
using BraviVio.Core.Util;

namespace BraviVio.App.ViewModels;

public sealed record DeviceOption(string Id, string Name)
{
    public override string ToString() => Name;
}

public sealed class EqBand : ObservableObject
{
    private readonly Action _changed;
    private double _gain;
    public EqBand(string label, float gain, Action changed)
    {
        Label = label;
        _gain = gain;
        _changed = changed;
    }
    public string Label { get; }
    public double Gain
    {
        get => _gain;
        set
        {
            // Example: 13.47 becomes 12 and -3.46 becomes -3.5. Only a real change updates
            // GainText and calls the callback.
            var v = Math.Round(Math.Clamp(value, -12, 12), 1);
            if (SetProperty(ref _gain, v)) { OnPropertyChanged(nameof(GainText)); _changed(); }
        }
    }
    /// <summary>
    /// Shows no decimals and puts a plus before positive values, so 2.4 displays as "+2".
    /// </summary>
    public string GainText => _gain > 0 ? $"+{_gain:0}" : $"{_gain:0}";
    /// <summary>
    /// Assigns without clamping and without calling the change callback, and only notifies the
    /// bindings.
    /// </summary>
    internal void SetSilently(double v)
    {
        _gain = v;
        OnPropertyChanged(nameof(Gain));
        OnPropertyChanged(nameof(GainText));
    }
}

public sealed partial class ConnectionCheck : ObservableObject
{
    public string Name { get; init; } = "";
    public string Url { get; init; } = "";
    [ObservableProperty] private string _status = "–";
    [ObservableProperty] private ConnectionLevel _level;
}
