/*
 * Drives the three-step setup wizard's panel switching and the settings overlay's open and close
 * animations, plus the paired startup checkboxes and the presence reporter. Opening clears
 * _settingsClosing. Closing sets it, starts composition animations and arms a one-shot dispatcher
 * timer. When that timer fires and the flag is still set, the overlay collapses, the backdrop
 * pauses and the video window eases back. Video window size changes are spread over a 16 ms
 * repeating timer that repositions the window until progress reaches 1. Checkbox handlers write
 * _appSettings, resync both boxes of each pair under _syncingStartupChecks, and queue a save.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using NAudio.Wave;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.Streams;
using MediaFrameReader = Windows.Media.Capture.Frames.MediaFrameReader;
using MediaFrameSourceKind = Windows.Media.Capture.Frames.MediaFrameSourceKind;
using BitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;
using Windows.System;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.Direct3D;
using D3D11 = Vortice.Direct3D11;
using Color = Microsoft.UI.Colors;

namespace Playthru;

public sealed partial class MainWindow
{
    /// <summary>
    /// Shows exactly one of the three panels, then rebuilds the header text, badges and buttons for
    /// that step; with animate set, only the newly visible panel slides in.
    /// </summary>
    private void GoToStep(int step, bool animate = true)
    {
        _wizardStep = step;
        Step1Panel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step2Panel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step3Panel.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;

        StepCountText.Text = $"STEP {step} OF 3";
        // The step must be 1 to 3, because the title and subtitle arrays are indexed by step - 1;
        // a step of 0 would index -1 and throw.
        StepTitleText.Text = StepTitles[step - 1];
        StepSubtitleText.Text = StepSubtitles[step - 1];
        StepIcon.Glyph = step == 1 ? "\uE714" : (step == 2 ? "\uE720" : "\uE767");

        UpdateStepIndicator(step);

        BackButton.Visibility = step == 1 ? Visibility.Collapsed : Visibility.Visible;
        NextButton.Content = step == 3 ? "FINISH" : "NEXT";
        // This has to run after _wizardStep is assigned, because UpdateNextEnabled reads the
        // field, not the step parameter.
        UpdateNextEnabled();

        if (animate)
        {
            var panel = step == 1 ? Step1Panel : (step == 2 ? Step2Panel : Step3Panel);
            AnimateStepIn(panel);
        }
    }

    /// <summary>
    /// Each badge compares its own index with the current step. On step 2, for example, badge 1
    /// gets the done style, badge 2 the accent and badge 3 the upcoming style.
    /// </summary>
    private void UpdateStepIndicator(int step)
    {
        var accent = (SolidColorBrush)RootGrid.Resources["AccentBrush"];
        var primary = (SolidColorBrush)RootGrid.Resources["TextPrimaryBrush"];
        var secondary = (SolidColorBrush)RootGrid.Resources["TextSecondaryBrush"];
        var panel = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x2B, 0x2B, 0x38));
        var done = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x1F, 0x1F, 0x2A));

        StyleStep(StepBadge1, StepBadgeText1, StepLabel1, 1, step, accent, primary, secondary, done, panel);
        StyleStep(StepBadge2, StepBadgeText2, StepLabel2, 2, step, accent, primary, secondary, done, panel);
        StyleStep(StepBadge3, StepBadgeText3, StepLabel3, 3, step, accent, primary, secondary, done, panel);
    }

    /// <summary>
    /// There are three states: the current step is accented with white badge text, earlier steps
    /// use the darker done background with primary text, and later steps use the panel background
    /// with secondary text.
    /// </summary>
    private void StyleStep(Border badge, TextBlock badgeText, TextBlock label, int index, int current,
        SolidColorBrush accent, SolidColorBrush primary, SolidColorBrush secondary, SolidColorBrush doneBg, SolidColorBrush upcomingBg)
    {
        if (index == current)
        {
            badge.Background = accent;
            badgeText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));
            label.Foreground = accent;
        }
        else if (index < current)
        {
            badge.Background = doneBg;
            badgeText.Foreground = primary;
            label.Foreground = primary;
        }
        else
        {
            badge.Background = upcomingBg;
            badgeText.Foreground = secondary;
            label.Foreground = secondary;
        }
    }

    private void UpdateNextEnabled()
    {
        // Only step 1 gates Next, and it needs a menu video chosen; a SelectedIndex of -1 means
        // nothing is selected. Steps 2 and 3 always leave Next enabled.
        NextButton.IsEnabled = _wizardStep != 1 || MenuVideoCombo.SelectedIndex >= 0;
    }

    /// <summary>
    /// The panel starts 14 px lower and fully transparent. It fades in over 200 ms while sliding up
    /// over 240 ms with ease-out, and both animations begin together from one storyboard.
    /// </summary>
    private void AnimateStepIn(FrameworkElement step)
    {
        // A new transform is made on each call, so a slide still running from an earlier call
        // animates a transform that is no longer attached to this panel.
        var transform = new TranslateTransform { Y = 14 };
        step.RenderTransform = transform;
        // The opacity and offset set here match the animations' From values, so nothing jumps when
        // the storyboard begins.
        step.Opacity = 0;

        var storyboard = new Storyboard();

        var fade = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(200)
        };
        Storyboard.SetTarget(fade, step);
        Storyboard.SetTargetProperty(fade, "Opacity");

        var slide = new DoubleAnimation
        {
            From = 14,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(240),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(slide, transform);
        Storyboard.SetTargetProperty(slide, "Y");

        storyboard.Children.Add(fade);
        storyboard.Children.Add(slide);
        storyboard.Begin();
    }

    private void ShowSettingsOverlay()
    {
        // An overlay that is mid-close still counts as Visible, so the _settingsClosing test lets
        // a reopen go through during the close animation.
        if (SettingsOverlay.Visibility == Visibility.Visible && !_settingsClosing)
        {
            return;
        }

        // Clearing the flag and stopping the timer cancels a pending collapse. Even if the tick
        // still fires, it finds the flag false and does nothing. The ?. is needed because the
        // timer is only created on the first close.
        _settingsClosing = false;
        _settingsCollapseTimer?.Stop();
        FitSettingsCard();
        SettingsOverlay.Visibility = Visibility.Visible;
        StartBackdropLoop(SettingsBackdropLoop, ref _settingsBackdropTried, ref _settingsBackdropPlayer);
        SelectSettingsTab(SettingsTab.Video);
        AnimateSettingsTransition(opening: true);
        RefreshPresetList();
        PositionVideoWindow();
        BeginWindowSettle();
    }

    private void ToggleSettingsOverlay()
    {
        // During a close, the overlay is Visible, so this calls HideSettingsOverlay, which returns
        // early on _settingsClosing; a toggle in mid-close therefore does nothing.
        if (SettingsOverlay != null && SettingsOverlay.Visibility == Visibility.Visible)
        {
            HideSettingsOverlay();
        }
        else
        {
            ShowSettingsOverlay();
        }
    }

    private void FitSettingsCard()
    {
        // Leaves 80 px of window height around the card, with a floor of 200. A 600 px root gives
        // 520; a 250 px root gives 170, which is raised to 200.
        double availableHeight = RootGrid.ActualHeight - 80;
        SettingsScroll.MaxHeight = availableHeight < 200 ? 200 : availableHeight;
    }

    private void ShowUpdatedNotice()
    {
        UpdatedNoticeText.Text =
            $"You are on {AppInfo.DisplayVersion} now. Settings open once after an update so you can see what changed. This will not show again in this build.";
        UpdatedNoticePanel.Visibility = Visibility.Visible;
    }

    private void HideSettingsOverlay()
    {
        // Repeated hide requests are ignored while already hidden or already closing, so only one
        // collapse gets scheduled.
        if (SettingsOverlay.Visibility != Visibility.Visible || _settingsClosing)
        {
            return;
        }

        // Collapsed right away would snap the visual back, so the collapse is held until the animation ends.
        _settingsClosing = true;
        UpdatedNoticePanel.Visibility = Visibility.Collapsed;
        AnimateSettingsTransition(opening: false);
        // The 360 ms delay matches the closing duration chosen in AnimateSettingsTransition; if
        // one changes, the other must change with it, or the overlay collapses before or after its
        // animation ends.
        ScheduleSettingsCollapse(360);
    }

    /// <summary>
    /// Opening starts the slides, fades, glyph rain and video ease. Without a compositor, or when
    /// any step throws, opening just shows the overlay unanimated and closing collapses it at once.
    /// The collapse timer armed afterwards then finds _settingsClosing already false.
    /// </summary>
    private void AnimateSettingsTransition(bool opening)
    {
        Compositor? compositor = SettingsCompositor();
        if (compositor == null)
        {
            if (!opening)
            {
                CollapseSettingsNow();
            }
            return;
        }

        try
        {
            int ms = opening ? SettingsOpenMs : 360;
            // The card slides out by its own width plus its right margin plus 48 px, for example
            // 380 + 24 + 48 = 452. Before layout has measured the card, 440 is used instead.
            float offscreen = SettingsCard.ActualWidth > 1
                ? (float)(SettingsCard.ActualWidth + SettingsCard.Margin.Right + 48)
                : 440f;
            // The rain height falls back to the root height, with at least 200, when the matrix
            // layer has not been measured yet.
            float screenHeight = SettingsMatrixLayer.ActualHeight > 1
                ? (float)SettingsMatrixLayer.ActualHeight
                : (float)Math.Max(200, RootGrid.ActualHeight);

            StartPanelSlide(compositor, SettingsCard, offscreen, ms, opening);
            StartPanelSlide(compositor, SettingsMatrixLayer, offscreen, ms, opening);
            StartCardFade(compositor, ms, opening);
            StartMatrixFade(compositor, ms);
            StartMatrixRain(compositor, screenHeight, ms);
            StartStripTake();
        }
        catch (Exception)
        {
            if (!opening)
            {
                CollapseSettingsNow();
            }
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the card's composition visual cannot be obtained, so
    /// the caller can fall back to the unanimated path.
    /// </summary>
    private Compositor? SettingsCompositor()
    {
        try
        {
            return ElementCompositionPreview.GetElementVisual(SettingsCard).Compositor;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Animates Translation, so the element's layout position is left untouched. Opening overshoots
    /// past zero to -14 and settles through 7, -4 and 2; with offscreen 452, the x value is about
    /// 199 at 20% and 68 at 38%. Closing recoils to -10 and then 6 before sliding out, reaching 58%
    /// of the distance at the halfway mark.
    /// </summary>
    private static void StartPanelSlide(Compositor compositor, UIElement target, float offscreen, int ms, bool opening)
    {
        Vector3KeyFrameAnimation slide = compositor.CreateVector3KeyFrameAnimation();
        slide.Duration = TimeSpan.FromMilliseconds(ms);
        slide.Target = "Translation";
        if (opening)
        {
            slide.InsertKeyFrame(0.00f, new System.Numerics.Vector3(offscreen, 0, 0));
            slide.InsertKeyFrame(0.20f, new System.Numerics.Vector3(offscreen * 0.44f, 0, 0));
            slide.InsertKeyFrame(0.38f, new System.Numerics.Vector3(offscreen * 0.15f, 0, 0));
            slide.InsertKeyFrame(0.52f, new System.Numerics.Vector3(-14, 0, 0));
            slide.InsertKeyFrame(0.64f, new System.Numerics.Vector3(7, 0, 0));
            slide.InsertKeyFrame(0.76f, new System.Numerics.Vector3(-4, 0, 0));
            slide.InsertKeyFrame(0.88f, new System.Numerics.Vector3(2, 0, 0));
            slide.InsertKeyFrame(1.00f, System.Numerics.Vector3.Zero);
        }
        else
        {
            slide.InsertKeyFrame(0.00f, System.Numerics.Vector3.Zero);
            slide.InsertKeyFrame(0.16f, new System.Numerics.Vector3(-10, 0, 0));
            slide.InsertKeyFrame(0.30f, new System.Numerics.Vector3(6, 0, 0));
            slide.InsertKeyFrame(0.55f, new System.Numerics.Vector3(offscreen * 0.58f, 0, 0));
            slide.InsertKeyFrame(1.00f, new System.Numerics.Vector3(offscreen, 0, 0));
        }
        target.StartAnimation(slide);
    }

    private void StartCardFade(Compositor compositor, int ms, bool opening)
    {
        // On opening, the card is fully opaque by 62% of the slide and holds there. On closing, it
        // stays at 0.7 or above until 45%, then fades to 0 by the end.
        ScalarKeyFrameAnimation fade = compositor.CreateScalarKeyFrameAnimation();
        fade.Duration = TimeSpan.FromMilliseconds(ms);
        fade.Target = "Opacity";
        if (opening)
        {
            fade.InsertKeyFrame(0.00f, 0);
            fade.InsertKeyFrame(0.30f, 0.55f);
            fade.InsertKeyFrame(0.62f, 1);
            fade.InsertKeyFrame(1.00f, 1);
        }
        else
        {
            fade.InsertKeyFrame(0.00f, 1);
            fade.InsertKeyFrame(0.45f, 0.7f);
            fade.InsertKeyFrame(1.00f, 0);
        }
        SettingsCard.StartAnimation(fade);
    }

    private void StartMatrixFade(Compositor compositor, int ms)
    {
        ScalarKeyFrameAnimation fade = compositor.CreateScalarKeyFrameAnimation();
        // The same fade runs on open and close, lasting ms + MatrixTailMs, so its keyframe
        // fractions refer to that longer span rather than to the slide's duration.
        fade.Duration = TimeSpan.FromMilliseconds(ms + MatrixTailMs);
        fade.Target = "Opacity";
        // The matrix arrives with the slide and lingers after the panel has gone, not the other way round.
        fade.InsertKeyFrame(0.00f, 0f);
        fade.InsertKeyFrame(0.05f, 1f);
        fade.InsertKeyFrame(0.34f, 1f);
        fade.InsertKeyFrame(0.55f, 0.82f);
        fade.InsertKeyFrame(0.74f, 0.46f);
        fade.InsertKeyFrame(0.90f, 0.16f);
        fade.InsertKeyFrame(1.00f, 0f);
        SettingsMatrixLayer.StartAnimation(fade);
    }

    /// <summary>
    /// Builds the 34 glyphs only once; the Count test makes later calls return at once. The fixed
    /// seed gives the same characters, sizes (11 to 16) and left positions (4 to 371) on every run.
    /// </summary>
    private void EnsureMatrixGlyphs()
    {
        if (_matrixGlyphs.Count > 0 || SettingsMatrixLayer == null)
        {
            return;
        }

        var random = new Random(20770);
        for (int i = 0; i < 34; i++)
        {
            var glyph = new TextBlock
            {
                Text = MatrixGlyphs[random.Next(MatrixGlyphs.Length)].ToString(),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11 + random.Next(6),
                Foreground = new SolidColorBrush(MatrixColors[random.Next(MatrixColors.Length)]),
                Opacity = 0
            };
            Canvas.SetLeft(glyph, random.Next(4, 372));
            Canvas.SetTop(glyph, 0);
            SettingsMatrixLayer.Children.Add(glyph);
            _matrixGlyphs.Add(glyph);
        }
    }

    private void StartMatrixRain(Compositor compositor, float height, int ms)
    {
        EnsureMatrixGlyphs();
        if (_matrixGlyphs.Count == 0)
        {
            return;
        }

        // The seed depends on _matrixGlyphCursor, which steps by 7 modulo 29 (0, 7, 14, 21, 28, 6,
        // ...). Consecutive transitions therefore rain differently, and the pattern repeats after
        // 29 calls.
        var random = new Random(31 + _matrixGlyphCursor);
        _matrixGlyphCursor = (_matrixGlyphCursor + 7) % 29;
        int glyphMs = ms + MatrixTailMs;
        foreach (TextBlock glyph in _matrixGlyphs)
        {
            // With a height of 600, travel is 918. The top then falls between -50 and about -601,
            // and each glyph ends between about 317 and 868, so some glyphs run past the layer's
            // bottom before their fade completes.
            float travel = (height + 80f) * 1.35f;
            float top = -50f - (float)(random.NextDouble() * travel * 0.6);
            float bottom = top + travel;

            Vector3KeyFrameAnimation drop = compositor.CreateVector3KeyFrameAnimation();
            // Movement and fade get separate duration jitter and start delays, so the glyphs do
            // not fall or dim in step with each other.
            drop.Duration = TimeSpan.FromMilliseconds(glyphMs + random.Next(-80, 160));
            drop.DelayTime = TimeSpan.FromMilliseconds(random.Next(0, 140));
            drop.Target = "Translation";
            drop.InsertKeyFrame(0.00f, new System.Numerics.Vector3(0, top, 0));
            drop.InsertKeyFrame(1.00f, new System.Numerics.Vector3(0, bottom, 0));
            glyph.StartAnimation(drop);

            ScalarKeyFrameAnimation fade = compositor.CreateScalarKeyFrameAnimation();
            fade.Duration = TimeSpan.FromMilliseconds(glyphMs + random.Next(-60, 120));
            fade.DelayTime = TimeSpan.FromMilliseconds(random.Next(0, 140));
            fade.Target = "Opacity";
            fade.InsertKeyFrame(0.00f, 0f);
            fade.InsertKeyFrame(0.08f, 0.95f);
            fade.InsertKeyFrame(0.42f, 0.8f);
            fade.InsertKeyFrame(0.68f, 0.44f);
            fade.InsertKeyFrame(0.86f, 0.14f);
            fade.InsertKeyFrame(1.00f, 0f);
            glyph.StartAnimation(fade);

            // About one glyph in three swaps its character on each transition, and every glyph
            // gets a new scale between 0.7 and 1.4.
            if (random.Next(0, 3) == 0)
            {
                glyph.Text = MatrixGlyphs[random.Next(MatrixGlyphs.Length)].ToString();
            }
            float scale = 0.7f + (float)random.NextDouble() * 0.7f;
            glyph.Scale = new System.Numerics.Vector3(scale, scale, 1f);
        }
    }

    private void SettingsMatrixLayer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The clip follows the layer's new size, so glyphs translated above or below it are not
        // drawn outside its bounds.
        SettingsMatrixLayer.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry
        {
            Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height)
        };
    }

    private void StartStripTake()
    {
        // Opening eases the video window over 420 ms with overshoot; StartStripReturn uses
        // StripReturnMs without overshoot.
        BeginVideoEase(420, overshoot: true);
    }

    private void StartStripReturn()
    {
        BeginVideoEase(StripReturnMs, overshoot: false);
    }

    // Ease between two window sizes instead of leaping.
    private void BeginVideoEase(int ms, bool overshoot, int fromWidth = -1, int fromHeight = -1)
    {
        // Does nothing without a live video window. By default the start size is the current
        // client size, clamped to at least 1, unless the caller passes a positive size.
        VideoWindow? window = _videoWindow;
        if (window == null || !window.IsAlive)
        {
            return;
        }

        _videoEaseFromWidth = fromWidth > 0 ? fromWidth : Math.Max(1, window.ClientWidth);
        _videoEaseFromHeight = fromHeight > 0 ? fromHeight : Math.Max(1, window.ClientHeight);
        _videoEaseMs = ms;
        _videoEaseOvershoot = overshoot;
        // Calling again in mid-ease overwrites these fields, so the new ease starts from the given
        // or current size at this moment.
        _videoEaseStartTicks = Stopwatch.GetTimestamp();
        _videoEaseActive = true;

        // Without a dispatcher queue no timer can be made, so the ease is cancelled and the window
        // is placed once at its final size.
        if (_dispatcherQueue == null)
        {
            _videoEaseActive = false;
            PositionVideoWindow();
            return;
        }

        // The repeating 16 ms timer is made once and reused, and the Tick handler is attached only
        // at creation. The direct StepVideoEase call below applies the first frame without waiting
        // for a tick.
        if (_videoEaseTimer == null)
        {
            _videoEaseTimer = _dispatcherQueue.CreateTimer();
            _videoEaseTimer.Interval = TimeSpan.FromMilliseconds(16);
            _videoEaseTimer.IsRepeating = true;
            _videoEaseTimer.Tick += (s, e) => StepVideoEase();
        }
        _videoEaseTimer.Start();
        StepVideoEase();
    }

    private void StepVideoEase()
    {
        // Progress is checked before positioning, so the last tick clears the active flag first
        // and then still places the window at its end size.
        if (VideoEaseProgress() >= 1)
        {
            _videoEaseActive = false;
            _videoEaseTimer?.Stop();
        }
        PositionVideoWindow();
        EnsureRenderTargets();
    }

    private double VideoEaseProgress()
    {
        // Returns 1, meaning finished, when no ease is running or the duration is not positive.
        // Otherwise the Stopwatch ticks become milliseconds; 210 ms into a 420 ms ease gives 0.5.
        if (!_videoEaseActive || _videoEaseMs <= 0)
        {
            return 1;
        }
        double elapsed = (Stopwatch.GetTimestamp() - _videoEaseStartTicks) * 1000.0 / Stopwatch.Frequency;
        return Math.Clamp(elapsed / _videoEaseMs, 0, 1);
    }

    // Overshoots the target slightly before settling.
    private static double BackOut(double t)
    {
        // At t = 0 this gives 0 and at t = 1 it gives 1. In between it peaks above 1: t = 0.5
        // gives 1 + 0.25 × (−1.06 + 1.12) = 1.015.
        double s = t - 1;
        return 1 + s * s * (2.12 * s + 1.12);
    }

    private static double SmoothStep(double t)
    {
        // Eases in and out with zero slope at both ends: t = 0.25 gives 0.15625 and t = 0.5 gives
        // 0.5.
        return t * t * (3 - 2 * t);
    }

    private void ScheduleSettingsCollapse(int ms)
    {
        // Without a dispatcher queue there is no timer, so the overlay collapses immediately.
        if (_dispatcherQueue == null)
        {
            CollapseSettingsNow();
            return;
        }
        // The one-shot timer is made once; each call sets a new interval and restarts it. The tick
        // only collapses if _settingsClosing is still set, so a reopen in the meantime cancels the
        // collapse.
        if (_settingsCollapseTimer == null)
        {
            _settingsCollapseTimer = _dispatcherQueue.CreateTimer();
            _settingsCollapseTimer.IsRepeating = false;
            _settingsCollapseTimer.Tick += (s, e) =>
            {
                _settingsCollapseTimer.Stop();
                if (_settingsClosing)
                {
                    CollapseSettingsNow();
                }
            };
        }
        _settingsCollapseTimer.Interval = TimeSpan.FromMilliseconds(ms);
        _settingsCollapseTimer.Start();
    }

    // Normally runs once the close animation has finished, so the overlay stays for the whole beat.
    private void CollapseSettingsNow()
    {
        // Clearing the flag first lets ShowSettingsOverlay open again straight away. Pausing the
        // backdrop and easing the video window back only happen here, not when the close animation
        // starts.
        _settingsClosing = false;
        SettingsOverlay.Visibility = Visibility.Collapsed;
        PauseBackdropLoop(ref _settingsBackdropPlayer);
        StartStripReturn();
    }

    private void SettingsDoneButton_Click(object sender, RoutedEventArgs e)
    {
        HideSettingsOverlay();
    }

    /// <summary>
    /// Both startup checkboxes (Settings tab and Done step) save the same setting.
    /// </summary>
    private void SkipStartupIntroCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Both boxes of the pair share this handler. The _syncingStartupChecks guard stops the
        // IsChecked writes in SyncStartupCheckboxes from re-entering here and queuing extra saves.
        // An indeterminate (null) IsChecked counts as false.
        if (_syncingStartupChecks || sender is not CheckBox box)
        {
            return;
        }
        _appSettings.SkipStartupIntro = box.IsChecked == true;
        // The other box of the pair shows the new value too.
        SyncStartupCheckboxes();
        QueueSettingsSave();
    }

        /// <summary>
    /// Both "hide the menu" checkboxes (Settings tab and Done step) save the same setting.
    /// </summary>
    private void HideMenuOnAutoStartCheck_Changed(object sender, RoutedEventArgs e)
    {
        // This follows the same guard and null rule as the skip-intro handler.
        if (_syncingStartupChecks || sender is not CheckBox box)
        {
            return;
        }
        _appSettings.HideMenuOnAutoStart = box.IsChecked == true;
        // The other box of the pair shows the new value too.
        SyncStartupCheckboxes();
        QueueSettingsSave();
    }

        /// <summary>
    /// Both Discord presence checkboxes save the same setting, so the wizard's Done step
    /// and the Settings tab can never disagree.
    /// </summary>
    private void DiscordPresenceCheck_Changed(object sender, RoutedEventArgs e)
    {
        // This follows the same guard as the other pairs; it also starts or stops the reporter
        // after queuing the save.
        if (_syncingStartupChecks || sender is not CheckBox box)
        {
            return;
        }
        _appSettings.DiscordRichPresence = box.IsChecked == true;
        // The other box of the pair shows the new value too.
        SyncStartupCheckboxes();
        QueueSettingsSave();
        ApplyDiscordPresenceSetting();
    }

    /// <summary>
    /// Starts or stops the Rich Presence reporter.
    /// </summary>
    private void ApplyDiscordPresenceSetting()
    {
        // Acts only when the setting and the reporter disagree, so repeated calls with no change
        // do nothing.
        bool enabled = _appSettings.DiscordRichPresence;

        if (enabled && _discordPresence == null)
        {
            try
            {
                // If construction or the first push throws, the timer is stopped and the reporter
                // is disposed and nulled. A null reporter while the setting is on is what
                // DiscordPresenceText reports as "could not start".
                _discordPresence = new DiscordPresence(null);
                // The 2 second timer and its Tick handler are set up once; later enables only
                // restart the timer.
                if (_discordPresenceTimer == null)
                {
                    _discordPresenceTimer = new Microsoft.UI.Xaml.DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(2)
                    };
                    _discordPresenceTimer.Tick += DiscordPresenceTimer_Tick;
                }
                _discordPresenceTimer.Start();
                PushDiscordPresence();
            }
            catch (Exception)
            {
                _discordPresenceTimer?.Stop();
                _discordPresence?.Dispose();
                _discordPresence = null;
            }
        }
        else if (!enabled && _discordPresence != null)
        {
            _discordPresenceTimer?.Stop();
            _discordPresence.Dispose();
            _discordPresence = null;
        }
    }

    private void DiscordPresenceTimer_Tick(object? sender, object e)
    {
        PushDiscordPresence();
    }

    private void PushDiscordPresence()
    {
        // Reports whether a frame reader currently exists; when there is no reporter, this does
        // nothing.
        _discordPresence?.Update(_frameReader != null);
    }

    private string DiscordPresenceText()
    {
        // There are three outcomes: off by the setting, the running reporter's own status text, or
        // enabled but with no reporter because it failed to start.
        if (!_appSettings.DiscordRichPresence)
        {
            return "off (turned off in setup)";
        }
        return _discordPresence != null ? _discordPresence.StatusText : "off (could not start)";
    }

    /// <summary>
    /// Keeps the paired checkboxes (Settings tab and the wizard's Done step) on the
    /// same settings.
    /// </summary>
    private void SyncStartupCheckboxes()
    {
        // The flag is cleared in finally, so an exception from a checkbox write cannot leave the
        // handlers ignoring every later click.
        _syncingStartupChecks = true;
        try
        {
            SkipStartupIntroCheck.IsChecked = _appSettings.SkipStartupIntro;
            WizardSkipStartupIntroCheck.IsChecked = _appSettings.SkipStartupIntro;
            HideMenuOnAutoStartCheck.IsChecked = _appSettings.HideMenuOnAutoStart;
            WizardHideMenuOnAutoStartCheck.IsChecked = _appSettings.HideMenuOnAutoStart;
            DiscordPresenceCheck.IsChecked = _appSettings.DiscordRichPresence;
            WizardDiscordPresenceCheck.IsChecked = _appSettings.DiscordRichPresence;
        }
        finally
        {
            _syncingStartupChecks = false;
        }
    }
}
