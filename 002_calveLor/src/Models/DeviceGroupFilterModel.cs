/*
 * A bindable group filter entry that holds a key, a label, device totals and a selection flag, and
 * raises change notifications for every derived text and brush property when a backing value
 * really changes. Brushes are looked up in the running application's resources. The theme
 * dictionary picked by the system high-contrast setting is tried first, then the top-level
 * resources, then a hex fallback colour.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Windows.UI.ViewManagement;
using Windows.UI;

namespace calveLor.Models;

public sealed class DeviceGroupFilterModel : ObservableObject
{
    private bool isSelected;
    private int count;
    private int onlineCount;

    public required string Key { get; init; }
    public required string Label { get; init; }
    public bool IsCustom { get; init; }
    public int Count
    {
        get => count;
        set
        {
            // SetProperty returns false when the new value equals the stored one, so derived
            // notifications fire only on a real change.
            if (!SetProperty(ref count, value))
            {
                return;
            }

            // CountLabel, DisplayLabel and OnlineSummary all read Count, so bindings to them would
            // show stale text without these notifications.
            OnPropertyChanged(nameof(CountLabel));
            OnPropertyChanged(nameof(DisplayLabel));
            OnPropertyChanged(nameof(OnlineSummary));
        }
    }

    public int OnlineCount
    {
        get => onlineCount;
        set
        {
            if (!SetProperty(ref onlineCount, value))
            {
                return;
            }

            // CountLabel does not read OnlineCount, so only the two combined labels are refreshed
            // here.
            OnPropertyChanged(nameof(DisplayLabel));
            OnPropertyChanged(nameof(OnlineSummary));
        }
    }

    /// <summary>
    /// With Label "Office", Count 5 and OnlineCount 3, this gives "Office (5/3)", and OnlineSummary
    /// gives "3 / 5".
    /// </summary>
    public string DisplayLabel => $"{Label} ({Count}/{OnlineCount})";
    public string OnlineSummary => $"{OnlineCount} / {Count}";

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (!SetProperty(ref isSelected, value)) { return; }
            // Each of the five brush properties branches on IsSelected, so all of them are re-read
            // when selection flips.
            OnPropertyChanged(nameof(Background));
            OnPropertyChanged(nameof(BorderBrush));
            OnPropertyChanged(nameof(Foreground));
            OnPropertyChanged(nameof(CountForeground));
            OnPropertyChanged(nameof(CountBackground));
        }
    }

    public string CountLabel => Count.ToString();

    public Brush Background => IsSelected ? ResolveBrush("GroupSelectedBackgroundBrush", "#ECF2FF") : ResolveBrush("PanelBrush", "#FFFFFF");
    public Brush BorderBrush => IsSelected ? ResolveBrush("GroupSelectedBorderBrush", "#275DDA") : ResolveBrush("GroupIdleBorderBrush", "#00FFFFFF");
    public Brush Foreground => IsSelected ? ResolveBrush("GroupSelectedForegroundBrush", "#1745B5") : ResolveBrush("PrimaryTextBrush", "#15243B");
    public Brush CountForeground => IsSelected ? ResolveBrush("GroupSelectedForegroundBrush", "#1745B5") : ResolveBrush("SecondaryTextBrush", "#53657E");
    public Brush CountBackground => IsSelected ? ResolveBrush("GroupSelectedBackgroundBrush", "#ECF2FF") : ResolveBrush("PanelSoftBrush", "#F5F7FB");

    /// <summary>
    /// Created on the first brush lookup and then shared by every instance.
    /// </summary>
    private static readonly Lazy<AccessibilitySettings> accessibilitySettings = new(() => new AccessibilitySettings());

    private static Brush ResolveBrush(string resourceKey, string fallbackHex)
    {
        // Without a current Application there is no resource dictionary, so the hex fallback is
        // used directly.
        if (Application.Current?.Resources is not { } resources)
        {
            return CreateBrush(fallbackHex);
        }

        // A brush in the matching theme dictionary wins over a top-level entry with the same key.
        var theme = accessibilitySettings.Value.HighContrast ? "HighContrast" : "Default";
        if (resources.ThemeDictionaries.TryGetValue(theme, out var dictionary) &&
            dictionary is ResourceDictionary themeResources &&
            themeResources.TryGetValue(resourceKey, out var themed) &&
            themed is Brush themedBrush)
        {
            return themedBrush;
        }

        // The fallback applies when the key is missing or its value is not a Brush.
        return resources.TryGetValue(resourceKey, out var value) && value is Brush brush ? brush : CreateBrush(fallbackHex);
    }

    private static SolidColorBrush CreateBrush(string hex)
    {
        var value = hex.TrimStart('#');
        // Six digits are read as RGB with opaque alpha; eight as ARGB, e.g. "#80112233" gives
        // alpha 0x80, red 0x11, green 0x22, blue 0x33. Other lengths or non-hex digits make
        // Substring or Convert.ToByte throw.
        var offset = value.Length == 8 ? 2 : 0;
        return new SolidColorBrush(Color.FromArgb(
            offset == 0 ? (byte)0xFF : Convert.ToByte(value[..2], 16),
            Convert.ToByte(value.Substring(offset, 2), 16),
            Convert.ToByte(value.Substring(offset + 2, 2), 16),
            Convert.ToByte(value.Substring(offset + 4, 2), 16)));
    }
}
