/*
 * Runs the in-window update banner and a few other window behaviours. An update check shows an
 * animated "checking" banner for a minimum time, then either offers the new version with download
 * and dismiss actions or briefly confirms the current one. Banner changes are serialized by
 * `_bannerGeneration`: every show or hide bumps it, so a delayed continuation that finds a newer
 * generation stops. `FadeBanner` animates opacity and lets only the latest requested state commit
 * visibility, while `_noticeText`, `_noticeBusy` and `_noticeHasDownload` mirror the banner for a
 * canvas-drawn notice that `DrawNotice` paints and `ClickNotice` hit-tests. Settings tabs, overlay
 * taps, device lists, status text and a dedicated render thread with draw timing statistics are
 * handled here as well.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Graphics.Canvas.Text;
using NAudio.CoreAudioApi;

namespace Playthru;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Only one check runs at a time; a call while `_updateCheckRunning` is set returns at once.
    /// Manual checks skip the startup delay.
    /// </summary>
    private async void BeginUpdateCheck(bool manual)
    {
        // The flag is cleared in the finally block, so early returns and failed checks still allow
        // a later check.
        if (_updateCheckRunning) return;
        _updateCheckRunning = true;
        try
        {
            // The startup check waits before it runs.
            if (!manual) await Task.Delay(4000);
            // The minimum visible spinner time is measured from when the check
            // actually starts.
            long startedAt = Environment.TickCount64;
            // The trailing true is the dots argument, so this banner animates its dots and marks
            // the canvas notice busy.
            ShowBannerAsync("Checking for updates", download: false, dismiss: false, true);
            var info = await UpdateCheck.CheckAsync();
            // Keeps the spinner up for at least 2500 ms. If `CheckAsync` took 900 ms, remaining is
            // 1600 and the code waits that long. A 3000 ms check gives -500 and no wait.
            long remaining = 2500 - (Environment.TickCount64 - startedAt);
            if (remaining > 0) await Task.Delay((int)remaining);
            // Recorded only on a completed check.
            _appSettings.LastUpdateCheckUtc = DateTime.UtcNow;
            QueueSettingsSave();
            if (info is not null)
            {
                // Stored before the dismissal test, so the download and dismiss paths can use it
                // even when no offer is shown.
                _pendingUpdate = info;
                // An already dismissed version is matched case-insensitively and produces no
                // offer; the checking banner is hidden instead.
                if (string.Equals(_appSettings.DismissedUpdateVersion, info.Version, StringComparison.OrdinalIgnoreCase))
                {
                    HideBanner();
                    return;
                }
                ShowBannerAsync($"An update is available: v{info.Version}", download: true, dismiss: true);
                return;
            }
            ShowBannerAsync($"You're on the latest version: {AppInfo.DisplayVersion}", download: false, dismiss: false);
            // If any other banner or hide happens during these 2500 ms, the generation moves on
            // and this confirmation is not hidden by the timer.
            await HideBannerAfter(2500);
        }
        catch (Exception)
        {
            // A failed check is not an error; the banner just goes away.
            HideBanner();
        }
        finally
        {
            _updateCheckRunning = false;
        }
    }

    // Hides the current banner after a pause; a newer banner cancels this.
    private async Task HideBannerAfter(int milliseconds)
    {
        // Any `ShowBannerAsync` or `HideBanner` call during the delay increments the counter and
        // makes this snapshot stale.
        int generation = _bannerGeneration;
        await Task.Delay(milliseconds);
        if (generation == _bannerGeneration) HideBanner();
    }

    /// <summary>
    /// Being async void, it returns to the caller at the first await, so callers cannot wait for
    /// the fade to finish. The generation is bumped before anything else so earlier delayed shows
    /// and hides become stale.
    /// </summary>
    private async void ShowBannerAsync(string text, bool download, bool dismiss, bool dots = false)
    {
        int generation = ++_bannerGeneration;
        // Only one notice at a time: a banner replacing another waits out the
        // old one's fade-out, then fades in for the new one, so the two never
        // overlap.
        if (_bannerShown)
        {
            FadeBanner(show: false, BannerFadeOutSeconds);
            await Task.Delay(220);
            // A newer show or hide arrived during the 220 ms fade-out wait, so this banner is
            // abandoned and only the newest one appears.
            if (generation != _bannerGeneration) return;
        }

        UpdateBannerText.Text = text;
        // Only download notices carry the click hint on the canvas. This wider text is also what
        // `DrawNotice` sizes its box by.
        _noticeText = download ? $"{text}   click to download" : text;
        _noticeBusy = dots;
        _noticeHasDownload = download;
        if (dots)
        {
            UpdateBannerDots.Visibility = Visibility.Visible;
            StartCheckingDots();
        }
        else
        {
            UpdateBannerDots.Visibility = Visibility.Collapsed;
            StopCheckingDots();
        }
        UpdateDownloadButton.Visibility = download ? Visibility.Visible : Visibility.Collapsed;
        UpdateLaterButton.Visibility = dismiss ? Visibility.Visible : Visibility.Collapsed;
        UpdateBannerIcon.Visibility = download ? Visibility.Visible : Visibility.Collapsed;
        // Text-only banners never intercept clicks.
        UpdateBanner.IsHitTestVisible = download | dismiss;
        FadeBanner(show: true, BannerFadeInSeconds);
    }

    private void StartCheckingDots()
    {
        // Stopping first keeps two storyboards from driving the same transforms.
        StopCheckingDots();
        var animation = new Storyboard();
        for (int index = 0; index < UpdateBannerDots.Children.Count; index++)
        {
            // Skipped children still advance index, so each dot's stagger follows its position
            // among all children.
            if (UpdateBannerDots.Children[index] is not FrameworkElement dot) continue;
            if (dot.RenderTransform is not TranslateTransform transform) continue;
            // Each dot rises 3 px over 400 ms and returns, forever. BeginTime staggers dots by 150
            // ms, so dots 0, 1 and 2 start at 0, 150 and 300 ms and form a wave.
            var rise = new DoubleAnimation
            {
                From = 0,
                To = -3,
                Duration = new Duration(TimeSpan.FromMilliseconds(400)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromMilliseconds(index * 150),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            };
            Storyboard.SetTarget(rise, transform);
            Storyboard.SetTargetProperty(rise, "Y");
            animation.Children.Add(rise);
        }
        // Kept so `StopCheckingDots` can stop exactly this storyboard.
        _dotsStoryboard = animation;
        animation.Begin();
    }

    private void StopCheckingDots()
    {
        var animation = _dotsStoryboard;
        if (animation is null) return;
        // The field is cleared before Stop, so repeated calls are no-ops.
        _dotsStoryboard = null;
        animation.Stop();
    }

    private void HideBanner()
    {
        // Bumping the generation cancels a pending `HideBannerAfter` and any `ShowBannerAsync`
        // still waiting out a fade-out.
        _bannerGeneration++;
        StopCheckingDots();
        // Empty text makes `DrawNotice` draw nothing and `ClickNotice` ignore clicks.
        _noticeText = "";
        _noticeBusy = false;
        _noticeHasDownload = false;
        // While `_bannerShown` is false, no fade-out is started here.
        if (_bannerShown) FadeBanner(show: false, BannerFadeOutSeconds);
    }

    // Fades the banner's opacity in or out; only the latest requested state
    // is applied when an animation completes.
    private void FadeBanner(bool show, double seconds)
    {
        // Recorded so completion handlers of earlier fades can tell they have been superseded.
        _bannerTarget = show;
        if (show && !_bannerShown)
        {
            // A collapsed banner is made visible at zero opacity, so the fade-in starts from
            // invisible.
            UpdateBanner.Opacity = 0;
            UpdateBanner.Visibility = Visibility.Visible;
        }
        BeginWindowSettle();
        var fade = new Storyboard();
        // With no From value, the animation starts from the current opacity, so reversing in the
        // middle of a fade continues smoothly.
        var opacity = new DoubleAnimation
        {
            To = show ? 1 : 0,
            Duration = new Duration(TimeSpan.FromSeconds(seconds)),
            EasingFunction = new CubicEase { EasingMode = show ? EasingMode.EaseOut : EasingMode.EaseIn },
        };
        Storyboard.SetTarget(opacity, UpdateBanner);
        Storyboard.SetTargetProperty(opacity, "Opacity");
        fade.Children.Add(opacity);
        fade.Completed += (s, e) =>
        {
            // Suppose a fade-out is interrupted by a fade-in. The fade-out's handler sees
            // `_bannerTarget` true, not false, and returns, so it neither clears `_bannerShown`
            // nor collapses the banner.
            if (_bannerTarget != show) return;
            _bannerShown = show;
            if (!show) UpdateBanner.Visibility = Visibility.Collapsed;
        };
        fade.Begin();
    }

    // Draws the notice onto a canvas surface and records its bounds for
    // ClickNotice.
    private void DrawNotice(Microsoft.Graphics.Canvas.CanvasDrawingSession ds, float surfaceWidth)
    {
        string text = _noticeText;
        // With empty text or a surface under 1 px wide, nothing is drawn and the stored bounds
        // keep their previous values.
        if (text.Length == 0 || surfaceWidth < 1f) return;
        // The text format is created once, on the first draw, and reused after that.
        _noticeTextFormat ??= new CanvasTextFormat
        {
            FontFamily = "Consolas",
            FontSize = 13f,
            WordWrapping = CanvasWordWrapping.NoWrap,
        };
        // The width is always measured with three dots, so the box does not change size while the
        // dots cycle.
        string measured = _noticeBusy ? text + "..." : text;
        string drawn = text;
        if (_noticeBusy)
        {
            // Cycling a fixed-width count with blank slots keeps the width and
            // the glyph positions identical every frame.
            int count = (int)((Environment.TickCount64 / 350) % 4);
            drawn = text + new string('.', count) + new string(' ', 3 - count);
        }
        // Width is estimated at 7.5 px per character plus 16 px padding on each side, matching the
        // text offset below. A 20-character notice gives 20 × 7.5 + 32 = 182 px.
        float width = measured.Length * 7.5f + 32f;
        // The box is centred but kept at least 14 px from the left edge. On a 150 px surface with
        // a 182 px box, (150 − 182)/2 = −16, so left becomes 14.
        float left = Math.Max(14f, (surfaceWidth - width) / 2f);
        // The box spans y from 14 to 52.
        var bounds = new Windows.Foundation.Rect(left, 14f, width, 38f);
        ds.FillRectangle(bounds, Windows.UI.Color.FromArgb(235, 10, 10, 18));
        ds.DrawRectangle(bounds, Windows.UI.Color.FromArgb(255, 124, 92, 252), 1f);
        ds.DrawText(drawn, left + 16f, 24.5f,
            Windows.UI.Color.FromArgb(255, 226, 235, 243), _noticeTextFormat);
        // The bounds are truncated to integers for the inclusive hit test in `ClickNotice`.
        _noticeLeft = (int)bounds.Left;
        _noticeTop = (int)bounds.Top;
        _noticeRight = (int)bounds.Right;
        _noticeBottom = (int)bounds.Bottom;
    }

    // Clicking a download notice downloads the update; any other click
    // dismisses the notice.
    private void ClickNotice(int x, int y)
    {
        // With no notice showing, the click is ignored.
        if (_noticeText.Length == 0) return;
        bool inBanner = x >= _noticeLeft && x <= _noticeRight && y >= _noticeTop && y <= _noticeBottom;
        if (inBanner && _noticeHasDownload)
        {
            DownloadPendingUpdate();
            return;
        }
        // Any click outside the box, or any click on a notice without a download, dismisses it,
        // including the "checking" notice. If an update is pending, its version is recorded as
        // dismissed.
        DismissPendingUpdate();
    }

    private void DownloadPendingUpdate()
    {
        var pending = _pendingUpdate;
        if (pending is not null)
        {
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler.
                Process.Start(new ProcessStartInfo(pending.DownloadUrl) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // Failing to open the download is ignored.
            }
            // The version is recorded as dismissed after a download attempt too, so automatic
            // checks stop offering it.
            _appSettings.DismissedUpdateVersion = pending.Version;
            QueueSettingsSave();
        }
        HideBanner();
    }

    private void DismissPendingUpdate()
    {
        var pending = _pendingUpdate;
        if (pending is not null)
        {
            _appSettings.DismissedUpdateVersion = pending.Version;
            QueueSettingsSave();
        }
        HideBanner();
    }

    private void UpdateDownloadButton_Click(object sender, RoutedEventArgs e) => DownloadPendingUpdate();

    private void UpdateLaterButton_Click(object sender, RoutedEventArgs e) => DismissPendingUpdate();

    private void CheckForUpdatesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // A manual check clears any earlier dismissal so a skipped version can
        // still be found again on demand.
        _appSettings.DismissedUpdateVersion = "";
        // If a check is already running, no new check starts, but the dismissal stays cleared.
        BeginUpdateCheck(manual: true);
    }

    // Settings tabs. Selection state is _settingsTab; inactive tab panels are
    // collapsed.

    private void VideoTabButton_Click(object sender, RoutedEventArgs e) => SelectSettingsTab(SettingsTab.Video);

    private void QualityTabButton_Click(object sender, RoutedEventArgs e) => SelectSettingsTab(SettingsTab.Quality);

    private void AudioTabButton_Click(object sender, RoutedEventArgs e) => SelectSettingsTab(SettingsTab.Audio);

    /// <summary>
    /// Exactly one tab panel is left visible.
    /// </summary>
    private void SelectSettingsTab(SettingsTab tab)
    {
        _settingsTab = tab;
        VideoTabPanel.Visibility = tab == SettingsTab.Video ? Visibility.Visible : Visibility.Collapsed;
        QualityTabPanel.Visibility = tab == SettingsTab.Quality ? Visibility.Visible : Visibility.Collapsed;
        AudioTabPanel.Visibility = tab == SettingsTab.Audio ? Visibility.Visible : Visibility.Collapsed;
        UpdateTabButtons();
    }

    private void UpdateTabButtons()
    {
        // Resources are looked up on every call. The casts throw if a resource is not a
        // `SolidColorBrush`.
        var accent = (SolidColorBrush)RootGrid.Resources["AccentBrush"];
        var idleBg = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 36, 36, 47));
        var idleBorder = (SolidColorBrush)RootGrid.Resources["PanelBorderBrush"];
        var primary = (SolidColorBrush)RootGrid.Resources["TextPrimaryBrush"];
        var secondary = (SolidColorBrush)RootGrid.Resources["TextSecondaryBrush"];
        StyleTab(VideoTabButton, _settingsTab == SettingsTab.Video, accent, idleBg, idleBorder, primary, secondary);
        StyleTab(QualityTabButton, _settingsTab == SettingsTab.Quality, accent, idleBg, idleBorder, primary, secondary);
        StyleTab(AudioTabButton, _settingsTab == SettingsTab.Audio, accent, idleBg, idleBorder, primary, secondary);
    }

    /// <summary>
    /// The active tab gets the accent background and border, white text and weight 600. Inactive
    /// tabs use the idle colours, secondary text and weight 400.
    /// </summary>
    private void StyleTab(
        Microsoft.UI.Xaml.Controls.Button button,
        bool active,
        SolidColorBrush accent,
        SolidColorBrush idleBg,
        SolidColorBrush idleBorder,
        SolidColorBrush primary,
        SolidColorBrush secondary)
    {
        if (active)
        {
            button.Background = accent;
            button.BorderBrush = accent;
            button.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
            button.FontWeight = new Windows.UI.Text.FontWeight { Weight = 600 };
        }
        else
        {
            button.Background = idleBg;
            button.BorderBrush = idleBorder;
            button.Foreground = secondary;
            button.FontWeight = new Windows.UI.Text.FontWeight { Weight = 400 };
        }
    }

    // Menu overlay. Clicking anywhere dismisses it; clicks on the card itself
    // don't bubble up (handled), so only outside-the-card presses close.

    private void MenuOverlay_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        => HideMenuOverlay();

    private void MenuCard_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        => e.Handled = true;

    private void SettingsOverlay_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        => HideSettingsOverlay();

    private void SettingsCard_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        => e.Handled = true;

    private void RebuildAudioOutputRows()
    {
        // Row 0 is always the default label, so combo index i above 0 corresponds to
        // `_audioOutputDevices[i - 1]`.
        var rows = new List<string> { _audioOutputDefaultLabel };
        rows.AddRange(_audioOutputDevices.Select(d => d.FriendlyName));
        MenuAudioOutputCombo.ItemsSource = rows;
        MenuAudioOutputCombo.PlaceholderText = _audioOutputDevices.Count == 0
            ? "No output devices found"
            : "Select an audio output";
    }

    private void RefreshAudioOutputDefaultLabel()
    {
        try
        {
            // The using declarations dispose the enumerator and the endpoint when the method
            // exits.
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
            _currentDefaultAudioDeviceId = device.ID;
            _audioOutputDefaultLabel = $"Default ({device.FriendlyName})";
        }
        catch
        {
            // No default audio endpoint (headless, no sound device) — keep the
            // plain label.
            _currentDefaultAudioDeviceId = null;
            _audioOutputDefaultLabel = "Default";
        }
    }

    private void SetStatus(Microsoft.UI.Xaml.Controls.TextBlock target, string text, StatusKind kind)
    {
        target.Text = text;
        // `Neutral`, and any kind other than `Ok` or `Error`, uses the secondary text brush.
        target.Foreground = kind switch
        {
            StatusKind.Ok => (SolidColorBrush)RootGrid.Resources["StatusOkBrush"],
            StatusKind.Error => (SolidColorBrush)RootGrid.Resources["StatusErrBrush"],
            _ => (SolidColorBrush)RootGrid.Resources["TextSecondaryBrush"],
        };
    }

    // Device identity is matched by exact ID, never by position.
    private static int FindDeviceIndex(List<DeviceInformation> devices, string? id)
    {
        // A null or empty ID never matches; -1 means no match.
        if (string.IsNullOrEmpty(id)) return -1;
        for (int index = 0; index < devices.Count; index++)
        {
            if (devices[index].Id == id) return index;
        }
        return -1;
    }

    private static int FindDeviceIndex(List<MMDevice> devices, string? id)
    {
        if (string.IsNullOrEmpty(id)) return -1;
        for (int index = 0; index < devices.Count; index++)
        {
            if (devices[index].ID == id) return index;
        }
        // A saved ID may embed a device's endpoint ID.
        for (int index = 0; index < devices.Count; index++)
        {
            // This pass runs only after no exact match is found, so an exact ID always wins. It
            // returns the first device, in list order, whose ID occurs case-insensitively in the
            // saved string.
            if (id.Contains(devices[index].ID, StringComparison.OrdinalIgnoreCase)) return index;
        }
        return -1;
    }

    private async void MenuVideoCombo_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        int index = MenuVideoCombo.SelectedIndex;
        // While `_restoringSettings` is set, selection changes neither save nor start capture.
        if (_restoringSettings || index < 0 || index >= _videoDevices.Count) return;

        // The selection is saved before the capture attempt, so a device that fails to start is
        // still remembered.
        _appSettings.SelectedVideoDeviceId = _videoDevices[index].Id;
        QueueSettingsSave();
        UpdateNextEnabled();

        bool ok = await StartCaptureAsync(_videoDevices[index]);
        SetStatus(
            VideoStatusText,
            ok ? "Live." : "Could not start this device.",
            ok ? StatusKind.Ok : StatusKind.Error);
    }

    /// <summary>
    /// Unlike the selection handler, this ignores `_restoringSettings` and always restarts capture
    /// on the selected device.
    /// </summary>
    private async void TestVideoButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        int index = MenuVideoCombo.SelectedIndex;
        if (index < 0 || index >= _videoDevices.Count)
        {
            SetStatus(VideoStatusText, "Select a capture device first.", StatusKind.Error);
            return;
        }

        SetStatus(VideoStatusText, "Testing...", StatusKind.Neutral);
        bool ok = await StartCaptureAsync(_videoDevices[index]);
        SetStatus(
            VideoStatusText,
            ok ? "Live. The preview below this card is that device." : "No signal. Check the cable and the device selection.",
            ok ? StatusKind.Ok : StatusKind.Error);
    }

    private void RequestRender()
    {
        // The timestamp is written before the flag, and the wake event is set last, so a woken
        // loop finds both.
        System.Threading.Volatile.Write(ref _renderQueuedAtTicks, System.Diagnostics.Stopwatch.GetTimestamp());
        System.Threading.Volatile.Write(ref _renderRequested, 1);
        _renderWake.Set();
    }

    private void StartRenderThread()
    {
        // While a thread exists, a second start does nothing.
        if (_renderThread != null) return;
        _renderStopRequested = false;
        // Marking the thread as background keeps it from holding the process open at exit.
        _renderThread = new System.Threading.Thread(RenderLoop)
        {
            IsBackground = true,
            Name = "PlaythruRender",
            Priority = System.Threading.ThreadPriority.AboveNormal,
        };
        _renderThread.Start();
    }

    // Returns false when the render thread does not exit within the fast
    // recovery timeout.
    private bool StopRenderThread()
    {
        var thread = _renderThread;
        if (thread is null) return true;
        _renderStopRequested = true;
        // Setting the wake event lets a loop blocked in `WaitAny` see the stop flag without
        // waiting for its 4 ms timeout.
        _renderWake.Set();
        // On timeout `_renderThread` stays set, so `StartRenderThread` will not create a second
        // thread until a later stop succeeds.
        if (!thread.Join(RecoveryFastMs)) return false;
        _renderThread = null;
        return true;
    }

    // Runs on its own high-priority thread: waits for the newest converted
    // frame, draws it under the draw lock and keeps draw timing statistics.
    private void RenderLoop()
    {
        // A converted frame or a redraw request (RequestRender, the safety timer) wakes the loop.
        var wakeEvents = new System.Threading.WaitHandle[] { _frameConvertedEvent, _renderWake };
        while (!_renderStopRequested)
        {
            // While a pipeline rebuild is pending, the loop polls every 4 ms without drawing.
            if (_pipelineRebuildPending)
            {
                System.Threading.Thread.Sleep(4);
                continue;
            }
            var chain = _swapChain;
            bool rawDiagnostic = _diagRawChain && _rawSurface != null;
            // Because && binds tighter than ||, this reads as two conditions: outside the raw
            // diagnostic path, both a swap chain and a render device are required.
            if (!rawDiagnostic && chain == null || !rawDiagnostic && _renderDevice == null)
            {
                System.Threading.Thread.Sleep(4);
                continue;
            }

            long beforeWait = System.Diagnostics.Stopwatch.GetTimestamp();
            // With nothing signalled for 4 ms, no draw happens but the wait is still recorded, and
            // the stop flag is checked again.
            if (System.Threading.WaitHandle.WaitAny(wakeEvents, 4) == System.Threading.WaitHandle.WaitTimeout)
            {
                _lastVblankMs = (System.Diagnostics.Stopwatch.GetTimestamp() - beforeWait) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                continue;
            }
            _lastVblankMs = (System.Diagnostics.Stopwatch.GetTimestamp() - beforeWait) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

            if (_renderStopRequested) break;
            // This draw answers any redraw request made so far.
            System.Threading.Volatile.Write(ref _renderRequested, 0);
            _rawSurface?.WaitForRoom();

            lock (_drawLock)
            {
                if (_renderStopRequested) break;
                // If the swap chain was replaced after the snapshot, or the device is gone, this
                // frame is skipped. Leaving the block releases the lock.
                if (!rawDiagnostic && (chain != _swapChain || _renderDevice is null)) continue;
                {
                    long queued = System.Threading.Volatile.Read(in _renderQueuedAtTicks);
                    // Zero means `RequestRender` has not yet been called, so there is no queue
                    // latency to record.
                    if (queued != 0)
                    {
                        double queueMs = (System.Diagnostics.Stopwatch.GetTimestamp() - queued) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                        if (queueMs > _worstQueueLatencyMs) _worstQueueLatencyMs = queueMs;
                    }
                    long drawStart = _drawClock.ElapsedTicks;
                    double cpuStart = CurrentThreadCpuMs();
                    RenderFrame(true);
                    System.Threading.Volatile.Write(ref _lastFrameDrawnTicks, System.Environment.TickCount64);
                    _lastFrameCpuMs = CurrentThreadCpuMs() - cpuStart;
                    double drawMs = (_drawClock.ElapsedTicks - drawStart) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    // When this draw is a new worst, each phase timing of the same frame is
                    // copied, so the breakdown describes one frame. This must run before
                    // `_drawWorstMs` is updated below, or the test could never pass.
                    if (drawMs > _drawWorstMs)
                    {
                        _wstAcquireMs = _lastAcquireMs; _wstDrawCallsMs = _lastDrawCallsMs; _wstSessionCloseMs = _lastSessionCloseMs;
                        _wstPresentMs = _lastPresentMs; _wstConvertMs = _lastConvertMs; _wstConvCopyMs = _lastConvCopyMs;
                        _wstConvHashMs = _lastConvHashMs; _wstConvUploadMs = _lastConvUploadMs; _wstConvBltMs = _lastConvBltMs;
                        _wstAmbientMs = _lastAmbientMs; _wstAmbientBuildMs = _lastAmbientBuildMs;
                        _wstFrameDraw = _lastFrameDraw; _wstAmbBltMs = _ambientPass.LastBlitMs; _wstAmbReadMs = _ambientPass.LastReadMs;
                        _wstAmbBlurMs = _ambientPass.LastBlurMs; _wstAmbUploadMs = _ambientPass.LastUploadMs;
                        _wstAmbScaleMs = _ambientPass.LastUpscaleMs;
                        _wstVblankMs = _lastVblankMs; _wstColorFxMs = _lastColorFxMs; _wstVideoMs = _lastVideoMs; _wstStatsMs = _lastStatsMs;
                        _wstFrameCpuMs = _lastFrameCpuMs;
                        // The remainder is draw time not covered by the subtracted phases.
                        _wstUnaccountedMs = drawMs - _lastColorFxMs - _lastAcquireMs - _lastDrawCallsMs - _lastSessionCloseMs - _lastPresentMs - _lastConvertMs - _lastAmbientBuildMs;
                    }
                    // A zero value means this is the first timed draw, so there is no previous
                    // start to measure a gap from.
                    if (_lastDrawStartTicks != 0)
                    {
                        double gap = (drawStart - _lastDrawStartTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                        if (gap > _worstGapMs) _worstGapMs = gap;
                        // A gap over 25 ms between draw starts is counted as a skipped draw.
                        if (gap > 25.0) _drawSkips++;
                    }
                    _lastDrawStartTicks = drawStart;
                    _drawTotalMs += drawMs;
                    _drawTimed++;
                    if (drawMs > _drawWorstMs) _drawWorstMs = drawMs;
                    if (drawMs > _drawWorstEverMs) _drawWorstEverMs = drawMs;
                    if (drawMs > 20.0) _drawsOver20Ms++;
                    if (drawMs > 33.0) _drawsOver33Ms++;
                    // The draw count is incremented atomically, unlike the other statistics.
                    System.Threading.Interlocked.Increment(ref _drawCount);
                }
            }
        }
    }
}
