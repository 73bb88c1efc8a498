/*
 * Mirrors a ClientUpdateCoordinator's state onto a panel, a button, two text blocks and a progress
 * bar supplied by the hosting view. The constructor subscribes to PropertyChanged, renders once,
 * and can start a 15-minute timer that requests checks, plus one immediate check. Every change
 * notification leads to Render on the owner's UI thread, and the shared detached flag silences
 * both paths after Dispose. The coordinator holds a delegate to this instance until Dispose
 * unsubscribes it.
 */
using calveLor.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System;

namespace calveLor.Views;

// 版本行内更新入口：只接收协调器的离散事实并重绘，
// 状态机与升级互斥的判定全部留在 ClientUpdateCoordinator。Dispose 断开协调器
// 订阅(页面被重建时)，checkTimer 仅在 periodicChecks=true 时创建。
internal sealed class InlineUpdateBinding : IDisposable
{
    private readonly ClientUpdateCoordinator coordinator;
    private readonly FrameworkElement owner;
    private readonly FrameworkElement panel;
    private readonly Button button;
    private readonly TextBlock label;
    private readonly TextBlock detail;
    private readonly ProgressBar progress;
    private readonly Action? afterRender;
    private readonly DispatcherTimer? checkTimer;
    private bool detached;

    internal InlineUpdateBinding(ClientUpdateCoordinator coordinator, FrameworkElement owner, FrameworkElement panel,
        Button button, TextBlock label, TextBlock detail, ProgressBar progress, bool periodicChecks,
        Action? afterRender = null)
    {
        this.coordinator = coordinator;
        this.owner = owner;
        this.panel = panel;
        this.button = button;
        this.label = label;
        this.detail = detail;
        this.progress = progress;
        this.afterRender = afterRender;
        coordinator.PropertyChanged += OnCoordinatorChanged;
        Render();
        if (periodicChecks)
        {
            checkTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
            checkTimer.Tick += OnCheckTimerTick;
            checkTimer.Start();
            // The first check runs right away instead of after 15 minutes; its task is discarded,
            // so results reach the view only through PropertyChanged.
            _ = coordinator.CheckAsync();
        }
    }

    private void OnCheckTimerTick(object? sender, object? e)
    {
        _ = coordinator.CheckAsync();
    }

    private void OnCoordinatorChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (detached)
        {
            return;
        }
        // WinUI elements may only be touched on their own thread, so notifications raised
        // elsewhere are queued onto the owner's DispatcherQueue.
        if (owner.DispatcherQueue.HasThreadAccess)
        {
            Render();
        }
        else
        {
            _ = owner.DispatcherQueue.TryEnqueue(Render);
        }
    }

    private void Render()
    {
        // A render queued by TryEnqueue can run after Dispose; this check drops it.
        if (detached)
        {
            return;
        }
        panel.Visibility = coordinator.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        button.IsEnabled = coordinator.CanInstall;
        label.Text = coordinator.ButtonText;
        detail.Text = coordinator.DetailText;
        detail.Visibility = string.IsNullOrWhiteSpace(coordinator.DetailText) ? Visibility.Collapsed : Visibility.Visible;
        progress.Visibility = coordinator.IsProgressVisible ? Visibility.Visible : Visibility.Collapsed;
        progress.IsIndeterminate = coordinator.IsIndeterminate;
        progress.Value = coordinator.ProgressValue;
        // Assistive technology hears "正在处理" while indeterminate, otherwise the value rounded to a
        // whole percent, so 42.6 reads as "43%".
        AutomationProperties.SetItemStatus(progress, coordinator.IsIndeterminate ? "正在处理" : $"{coordinator.ProgressValue:0}%");
        // 「新版本」「已是最新版」「下载中 N%」「准备更新」在行尾纯文本
        // 出现; 缺少可访问名称和 ToolTip 时按钮对辅助技术是不透明的
        AutomationProperties.SetName(button, coordinator.ButtonText);
        var tip = $"{coordinator.DetailText}\n点击下载并安装更新，完成后会重启本地客户端，不会关闭云机。";
        ToolTipService.SetToolTip(button, tip);
        AutomationProperties.SetHelpText(button, tip);
        // Runs only after every control has been updated, so the callback sees the new state.
        afterRender?.Invoke();
    }

    public void Dispose()
    {
        if (detached)
        {
            return;
        }
        // Set before unsubscribing, so notifications or queued renders arriving during disposal
        // return early; a second Dispose does nothing.
        detached = true;
        coordinator.PropertyChanged -= OnCoordinatorChanged;
        if (checkTimer is not null)
        {
            // Stopping and unhooking the timer ends this binding's periodic checks.
            checkTimer.Stop();
            checkTimer.Tick -= OnCheckTimerTick;
        }
    }
}
