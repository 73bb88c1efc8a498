/*
 * Holds fixed display values for a workspace preview that XAML can bind to without the live view
 * model. Most properties are plain settable values. The selection flags always read false, the
 * commands are always null, and the mode string, footer text and HasVisibleDevices are derived
 * from IsCardMode and VisibleDevices.
 */
using System;
using System.Windows.Input;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace calveLor.Views
{
    /// <summary>
    /// Bindable lets {Binding} reach this class's properties through generated binding metadata.
    /// </summary>
    [Bindable]
    public sealed class VisualPreviewWorkspace
    {
        public string SearchText { get; set; } = string.Empty;
        public string WorkspaceSubtitle { get; set; } = string.Empty;
        public string AccountDisplayName { get; set; } = string.Empty;
        public string MyDevicesSummary { get; set; } = string.Empty;
        public string SelectedDevicesSummary { get; set; } = string.Empty;
        public string StatusMessage { get; set; } = string.Empty;
        public string ZoomLabel { get; set; } = string.Empty;
        public bool IsCardMode { get; set; }
        public VisualPreviewDevice[] VisibleDevices { get; set; } = Array.Empty<VisualPreviewDevice>();
        public VisualPreviewGroup[] DeviceGroups { get; set; } = Array.Empty<VisualPreviewGroup>();
        public VisualPreviewGroup[] ConnectionFilters { get; set; } = Array.Empty<VisualPreviewGroup>();
        public string EmptyWorkspaceTitle { get; set; } = string.Empty;
        public string EmptyWorkspaceDescription { get; set; } = string.Empty;
        public Visibility RestoreAllDevicesVisibility { get; set; } = Visibility.Collapsed;
        /// <summary>
        /// Gives "cards" when IsCardMode is true and "small" otherwise.
        /// </summary>
        public string CurrentMode => IsCardMode ? "cards" : "small";
        /// <summary>
        /// The setter ignores writes, so a two-way binding can push a value without error while
        /// reads always return CurrentMode.
        /// </summary>
        public string SelectedWorkspaceMode { get => CurrentMode; set { } }
        public bool IsScreenWallMode { get; set; }
        public bool HasSelection => false;
        public bool HasStartableSelection => false;
        public bool HasStoppableSelection => false;
        public bool HasExistingWindowSelection => false;
        /// <summary>
        /// True as soon as VisibleDevices holds at least one entry; the default empty array gives
        /// false.
        /// </summary>
        public bool HasVisibleDevices => VisibleDevices.Length > 0;
        public bool IsAllVisibleSelected { get => false; set { } }
        /// <summary>
        /// With three visible devices this reads "显示 3 / 3 台 · 已选择 0 台", because the selected count
        /// is fixed at zero.
        /// </summary>
        public string WorkspaceFooterSummary => $"显示 {VisibleDevices.Length} / {VisibleDevices.Length} 台 · 已选择 0 台";
        public Visibility SelectionActionsVisibility => Visibility.Collapsed;
        public Visibility CardsVisibility { get; set; }
        public Visibility ScreenWallVisibility { get; set; }
        public Visibility ZoomControlsVisibility { get; set; }
        public double ZoomPercent { get; set; }
        public VisualPreviewGroup? SelectedGroup { get; set; }
        public VisualPreviewGroup? SelectedConnectionFilter { get; set; }
        public double DeviceWallItemWidth { get; set; }
        public double DeviceWallItemHeight { get; set; }
        public Visibility DeviceWallVisibility { get; set; }
        public Visibility EmptyWorkspaceVisibility { get; set; }
        /// <summary>
        /// Every command here is null, so controls bound to them have no command to run.
        /// </summary>
        public ICommand? RestoreAllDevicesCommand => null;
        public string GroupSyncNotice => "账号分组已同步";
        public ICommand? RefreshWorkspaceCommand => null;
        public ICommand? SelectAllVisibleCommand => null;
        public ICommand? ClearSelectionCommand => null;
    }
}
