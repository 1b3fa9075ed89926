/*
 * Runs window startup and forwards background events to the UI. On load it opens an optional
 * startup project once, then loads hotkeys, refreshes, starts the chat binding timer, shows
 * onboarding if needed, handles the startup revision and hides to tray for a background Windows
 * start. Progress, playback and chat binding events are posted to Dispatcher.UIThread before being
 * applied.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Platform;
using Avalonia.Threading;
using WelleTro.Application;

namespace WelleTro.UI;

public sealed partial class MainWindow : Window
{
    private async void OnLoaded(string? startupProject)
    {
        // The flag makes a repeated load a no-op, so the project is not reopened and the timer is
        // not restarted.
        if (_initialOpenHandled)
        {
            return;
        }
        _initialOpenHandled = true;
        // A blank or missing path is skipped without a message. An open failure shows a report,
        // and startup continues either way.
        if (!string.IsNullOrWhiteSpace(startupProject) && File.Exists(startupProject))
        {
            try
            {
                _session.Open(startupProject);
                // The recent entry is recorded only after Open succeeds.
                _recent.Touch(startupProject, _session.Project?.ProjectName);
            }
            catch (Exception ex)
            {
                await ShowReportAsync("Could not open project", ex.Message);
            }
        }
        await ReloadHotkeysAsync();
        await RefreshAsync();
        _chatBindingTimer.Start();
        if (FirstRunOnboardingStore.ShouldShow)
        {
            await ShowFirstRunAsync();
        }
        await HandleStartupRevisionAsync();
        if (_windowsStartupBackground)
        {
            HideToTray();
        }
    }

    private async void OnRefreshClick(object? sender, RoutedEventArgs e) => await RefreshAsync();

    private async void OnStartWithWindowsClick(object? sender, RoutedEventArgs e)
    {
        // Passes the opposite of the stored preference, so each click toggles it.
        await SetStartWithWindowsAsync(!_preferences.StartWithWindows);
    }

    private void OnProgress(object? sender, PlatformProgressEventArgs progress)
    {
        Dispatcher.UIThread.Post(() => ApplyProgress(progress));
    }

    private void OnTimelinePlayback(object? sender, TimelinePlaybackEventArgs playback)
    {
        Dispatcher.UIThread.Post(() => ApplyTimelinePlayback(playback));
    }

    private void OnChatProjectBinding(object? sender, PlatformProjectBindingEventArgs binding)
    {
        Dispatcher.UIThread.Post(async () => await ApplyChatProjectBindingAsync(binding));
    }
}
