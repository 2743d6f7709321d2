/*
 * Handles the window's settings controls, presets, audio device choices and the teardown that
 * follows closing. Each control handler writes its value into _appSettings, calls
 * QueueSettingsSave to restart a debounce timer and, for picture settings, calls RequestRender.
 * The _restoringSettings flag lets code set controls without their handlers writing back. Presets
 * move between _appSettings and PresetStore, and ApplyPreset updates the settings, then the
 * controls, then the live render fields, in that order. Choosing an audio output can switch the
 * system default playback device; the first default is recorded so that closing can put it back,
 * and closing also saves settings, stops timers and threads and releases resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Playthru
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the anti-aliasing status line from the stored mode and, for SMAA, the chain
        /// state. Chain state 0 shows the building message, 2 shows the error with its detail, and
        /// any other value shows SMAA with the strength rounded to a whole number, e.g. 150.4
        /// becomes "Strength 150".
        /// </summary>
        private void UpdateAntiAliasingStatus()
        {
            // Normalised first so that an unknown or differently written stored mode still matches
            // one of the three branches below.
            string mode = AntiAliasingModes.Normalise(_appSettings.AntiAliasing);
            string state = DetailReading();
            if (mode == AntiAliasingModes.Off)
                SetStatus(AntiAliasingStatusText, "Off." + state, MainWindow.StatusKind.Neutral);
            else if (mode == AntiAliasingModes.Smaa)
            {
                // Read with Volatile.Read because the chain state is an int field shared outside
                // this method; the read gives the value as it stands now.
                int chain = Volatile.Read(ref _antiAliasingChainState);
                if (chain == 0)
                    SetStatus(AntiAliasingStatusText, "Building the chain.", MainWindow.StatusKind.Neutral);
                else if (chain == 2)
                    SetStatus(AntiAliasingStatusText,
                        "Will not load: " + (_antiAliasingChainDetail.Length == 0 ? "no reason given." : _antiAliasingChainDetail),
                        MainWindow.StatusKind.Error);
                else
                    SetStatus(AntiAliasingStatusText,
                        "SMAA 1x. Strength " + _appSettings.SmaaStrength.ToString("0") + "." + state,
                        MainWindow.StatusKind.Ok);
            }
            else SetStatus(AntiAliasingStatusText, "Edge AA." + state, MainWindow.StatusKind.Neutral);
        }

        private string DetailReading()
        {
            // The reading is stored in tenths, so 37 shows as "Edge energy 3.7." Any negative
            // value means no reading has been taken yet.
            int reading = Volatile.Read(ref _probeDetailTenths);
            return reading >= 0 ? $" Edge energy {reading / 10.0:0.0}." : " No reading yet.";
        }

        // Detects a change in any of the three sources and only then
        // rebuilds the text, so a standing state costs a comparison.
        private void RefreshAntiAliasingStatus()
        {
            // The three current values are read once so that the comparison and the values cached
            // below come from the same snapshot.
            int chain = Volatile.Read(ref _antiAliasingChainState);
            int reading = Volatile.Read(ref _probeDetailTenths);
            string detail = _antiAliasingChainDetail;
            if (chain != _antiAliasingChainShown || reading != _antiAliasingDetailShown
                || !string.Equals(detail, _antiAliasingChainShownDetail, StringComparison.Ordinal))
            {
                // The cached values are updated before the text is rebuilt, so the next call sees
                // no change until one of the sources moves again.
                _antiAliasingChainShown = chain;
                _antiAliasingDetailShown = reading;
                _antiAliasingChainShownDetail = detail;
                UpdateAntiAliasingStatus();
            }
        }

        private void GradeShadowsSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // While settings or presets are being pushed into the controls, this guard stops the
            // change from being written back, saved again and re-rendered per slider.
            if (_restoringSettings) return;
            // The slider value is stored as it arrives, with no scaling; the colour grade handlers
            // below follow the same steps for their own setting.
            _appSettings.GradeShadows = e.NewValue;
            QueueSettingsSave();
            RequestRender();
        }

        private void GradeMidtonesSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_restoringSettings) return;
            _appSettings.GradeMidtones = e.NewValue;
            QueueSettingsSave();
            RequestRender();
        }

        private void GradeHighlightsSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_restoringSettings) return;
            _appSettings.GradeHighlights = e.NewValue;
            QueueSettingsSave();
            RequestRender();
        }

        private void GradeTemperatureSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_restoringSettings) return;
            _appSettings.GradeTemperature = e.NewValue;
            QueueSettingsSave();
            RequestRender();
        }

        private void GradeTintSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_restoringSettings) return;
            _appSettings.GradeTint = e.NewValue;
            QueueSettingsSave();
            RequestRender();
        }

        private void GradeSaturationSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_restoringSettings) return;
            _appSettings.GradeSaturation = e.NewValue;
            QueueSettingsSave();
            RequestRender();
        }

        private void GradeRedSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_restoringSettings) return;
            _appSettings.GradeRed = e.NewValue;
            QueueSettingsSave();
            RequestRender();
        }

        private void GradeGreenSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_restoringSettings) return;
            _appSettings.GradeGreen = e.NewValue;
            QueueSettingsSave();
            RequestRender();
        }

        private void GradeBlueSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_restoringSettings) return;
            _appSettings.GradeBlue = e.NewValue;
            QueueSettingsSave();
            RequestRender();
        }

        // Each reset carries its slider's name in its Tag, so one handler
        // serves all nine reset buttons.
        private void GradeReset_Click(object sender, RoutedEventArgs e)
        {
            // Any sender that is not a FrameworkElement with a string Tag is ignored, as is a Tag
            // naming no known slider.
            if (sender is not FrameworkElement source || source.Tag is not string target) return;
            switch (target)
            {
                // Setting Value raises the slider's ValueChanged handler, which stores the zero,
                // queues the save and requests a render.
                case "GradeShadowsSlider": GradeShadowsSlider.Value = 0; break;
                case "GradeMidtonesSlider": GradeMidtonesSlider.Value = 0; break;
                case "GradeHighlightsSlider": GradeHighlightsSlider.Value = 0; break;
                case "GradeTemperatureSlider": GradeTemperatureSlider.Value = 0; break;
                case "GradeTintSlider": GradeTintSlider.Value = 0; break;
                case "GradeSaturationSlider": GradeSaturationSlider.Value = 0; break;
                case "GradeRedSlider": GradeRedSlider.Value = 0; break;
                case "GradeGreenSlider": GradeGreenSlider.Value = 0; break;
                case "GradeBlueSlider": GradeBlueSlider.Value = 0; break;
            }
        }

        /// <summary>
        /// Each assignment goes through that slider's ValueChanged handler, so the nine settings
        /// are stored and saved just as if the user had moved each slider.
        /// </summary>
        private void GradeResetAll_Click(object sender, RoutedEventArgs e)
        {
            GradeShadowsSlider.Value = 0;
            GradeMidtonesSlider.Value = 0;
            GradeHighlightsSlider.Value = 0;
            GradeTemperatureSlider.Value = 0;
            GradeTintSlider.Value = 0;
            GradeSaturationSlider.Value = 0;
            GradeRedSlider.Value = 0;
            GradeGreenSlider.Value = 0;
            GradeBlueSlider.Value = 0;
            SetStatus(PresetStatusText, "Colour correction reset to neutral.", MainWindow.StatusKind.Neutral);
        }

        // The combo is rebuilt from the folder contents. The previously
        // selected name is held so it can be re-selected after rebuilding,
        // otherwise the combo would empty whenever something saves or deletes.
        private void RefreshPresetList()
        {
            // Replacing ItemsSource clears the selection and can raise SelectionChanged; the guard
            // stops that from loading and applying a preset.
            _restoringSettings = true;
            string? previous = PresetCombo.SelectedItem as string;
            System.Collections.Generic.List<string> names = PresetStore.List();
            PresetCombo.ItemsSource = names;
            // A name that vanished from the folder is not reselected, so after a delete the combo
            // is left with no selection.
            if (previous != null && names.Contains(previous)) PresetCombo.SelectedItem = previous;
            _restoringSettings = false;
            // The count picks the wording: 0 gives "No presets yet.", 1 gives "1 preset in" the
            // folder and 3 gives "3 presets in" it.
            SetStatus(PresetStatusText,
                names.Count == 0 ? "No presets yet." : names.Count + " preset" + (names.Count == 1 ? "" : "s") + " in " + PresetStore.Directory,
                MainWindow.StatusKind.Neutral);
        }

        private void PresetSaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed so a name of only spaces counts as empty and is refused.
            string name = PresetNameBox.Text?.Trim() ?? string.Empty;
            if (name.Length == 0)
            {
                SetStatus(PresetStatusText, "Give the preset a name first.", MainWindow.StatusKind.Error);
                return;
            }

            // Captures the current picture and grade settings together with the app version and a
            // UTC time stamp.
            var preset = new PicturePreset
            {
                Name = name,
                SavedWithVersion = AppInfo.DisplayVersion,
                SavedUtc = DateTime.UtcNow,

                Saturation = _appSettings.Saturation,
                Vibrance = _appSettings.Vibrance,
                Contrast = _appSettings.Contrast,
                NoiseReduction = _appSettings.NoiseReduction,
                Sharpen = _appSettings.Sharpen,
                AntiAliasing = _appSettings.AntiAliasing,

                GradeShadows = _appSettings.GradeShadows,
                GradeMidtones = _appSettings.GradeMidtones,
                GradeHighlights = _appSettings.GradeHighlights,
                GradeTemperature = _appSettings.GradeTemperature,
                GradeTint = _appSettings.GradeTint,
                GradeSaturation = _appSettings.GradeSaturation,
                GradeRed = _appSettings.GradeRed,
                GradeGreen = _appSettings.GradeGreen,
                GradeBlue = _appSettings.GradeBlue
            };

            // On failure the list is left untouched and PresetStore's reason is shown.
            if (!PresetStore.Save(preset, out string saveError))
            {
                SetStatus(PresetStatusText, "Could not save: " + saveError, MainWindow.StatusKind.Error);
                return;
            }
            // The list is rebuilt so that a new name appears in the combo before it is selected.
            RefreshPresetList();
            // Set outside the restore guard, so it can raise SelectionChanged and reload the
            // values just saved; the "Saved" status written next replaces the "Loaded" one.
            PresetCombo.SelectedItem = name;
            SetStatus(PresetStatusText, "Saved \"" + name + "\".", MainWindow.StatusKind.Ok);
        }

        // Applying happens on selection rather than as a separate Apply button
        // press.
        private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selections made while the list is rebuilt or while settings are restored.
            if (_restoringSettings) return;
            string? name = PresetCombo.SelectedItem as string;
            // A null selection, such as after the list is cleared, loads nothing.
            if (name == null) return;

            // A null result covers a preset that could not be read; the current settings stay as
            // they are.
            PicturePreset? preset = PresetStore.Load(name);
            if (preset == null)
            {
                SetStatus(PresetStatusText, "Could not read \"" + name + "\".", MainWindow.StatusKind.Error);
                return;
            }

            ApplyPreset(preset);
            SetStatus(PresetStatusText, "Loaded \"" + name + "\".", MainWindow.StatusKind.Ok);
        }

        private void PresetDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            string? name = PresetCombo.SelectedItem as string;
            if (name == null)
            {
                SetStatus(PresetStatusText, "Select a preset to delete first.", MainWindow.StatusKind.Error);
                return;
            }

            // On success the list is rebuilt from the folder, which leaves the deleted name
            // unselected.
            if (!PresetStore.Delete(name, out string deleteError))
            {
                SetStatus(PresetStatusText, "Could not delete: " + deleteError, MainWindow.StatusKind.Error);
                return;
            }
            RefreshPresetList();
            SetStatus(PresetStatusText, "Deleted \"" + name + "\".", MainWindow.StatusKind.Ok);
        }

        private void ApplyPreset(PicturePreset preset)
        {
            // Written through the settings object first so the live fields,
            // built from it just below, are consistent from the next frame.
            _appSettings.Saturation = preset.Saturation;
            _appSettings.Vibrance = preset.Vibrance;
            _appSettings.Contrast = preset.Contrast;
            _appSettings.NoiseReduction = preset.NoiseReduction;
            _appSettings.Sharpen = preset.Sharpen;
            // Normalised so that a preset holding an unknown mode still stores a known one, which
            // the combo lookup below can match.
            _appSettings.AntiAliasing = AntiAliasingModes.Normalise(preset.AntiAliasing);

            _appSettings.GradeShadows = preset.GradeShadows;
            _appSettings.GradeMidtones = preset.GradeMidtones;
            _appSettings.GradeHighlights = preset.GradeHighlights;
            _appSettings.GradeTemperature = preset.GradeTemperature;
            _appSettings.GradeTint = preset.GradeTint;
            _appSettings.GradeSaturation = preset.GradeSaturation;
            _appSettings.GradeRed = preset.GradeRed;
            _appSettings.GradeGreen = preset.GradeGreen;
            _appSettings.GradeBlue = preset.GradeBlue;

            // The whole set is applied under the restore guard, so the
            // control assignments do not each queue a save and a render.
            _restoringSettings = true;
            // Each assignment would fire its ValueChanged handler; under the guard those handlers
            // return at once.
            SaturationSlider.Value = _appSettings.Saturation;
            VibranceSlider.Value = _appSettings.Vibrance;
            ContrastSlider.Value = _appSettings.Contrast;
            NoiseReductionSlider.Value = _appSettings.NoiseReduction;
            SharpenSlider.Value = _appSettings.Sharpen;
            // Clamped to the slider's own range.
            SmaaStrengthSlider.Value = Math.Clamp(_appSettings.SmaaStrength, 50.0, 300.0);
            // Selects the combo entry whose Tag equals the normalised mode.
            SelectComboItemByTag(AntiAliasingCombo, _appSettings.AntiAliasing);

            GradeShadowsSlider.Value = _appSettings.GradeShadows;
            GradeMidtonesSlider.Value = _appSettings.GradeMidtones;
            GradeHighlightsSlider.Value = _appSettings.GradeHighlights;
            GradeTemperatureSlider.Value = _appSettings.GradeTemperature;
            GradeTintSlider.Value = _appSettings.GradeTint;
            GradeSaturationSlider.Value = _appSettings.GradeSaturation;
            GradeRedSlider.Value = _appSettings.GradeRed;
            GradeGreenSlider.Value = _appSettings.GradeGreen;
            GradeBlueSlider.Value = _appSettings.GradeBlue;

            // The name goes back so that saving again offers the same name.
            PresetNameBox.Text = preset.Name;
            // Cleared before the live fields are set so that later user changes are handled
            // normally again.
            _restoringSettings = false;

            // The live render fields are refreshed from the settings here,
            // so the next frame uses the preset.
            _saturation = (float)(_appSettings.Saturation / 100.0);
            // Stored settings are percentages and the render fields are fractions: a saturation of
            // 150 becomes 1.5f and 0 becomes 0f.
            _vibrance = (float)(_appSettings.Vibrance / 100.0);
            _contrast = (float)(_appSettings.Contrast / 100.0);
            _noiseReduction = (float)(_appSettings.NoiseReduction / 100.0);
            _sharpen = (float)(_appSettings.Sharpen / 100.0);
            // Any active anti-aliasing mode turns the flag on as 1f; Off gives 0f.
            _edgeAa = AntiAliasingModes.IsActive(_appSettings.AntiAliasing) ? 1f : 0f;

            // One save and one render cover the whole preset, in place of one per control.
            QueueSettingsSave();
            RequestRender();
        }

        // The combo's items are ComboBoxItems whose Tag carries the stored
        // value. Unknown values fall back to the first item rather than
        // leaving the combo blank, which would look broken.
        private static void SelectComboItemByTag(ComboBox combo, string tag)
        {
            foreach (object item in combo.Items)
            {
                // The comparison is ordinal and case-sensitive, so the stored value must match the
                // Tag exactly.
                if (item is ComboBoxItem entry && (string)entry.Tag == tag)
                {
                    combo.SelectedItem = entry;
                    return;
                }
            }
            // Skipped for an empty combo, where there is nothing to fall back to.
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        private void ApplyColorSpaceSettings()
        {
            // Any string other than "Full" or "Limited", null included, selects Auto; the matrix
            // below works the same way for "Bt601" and "Bt709".
            _nv12Converter.ColorRange = _appSettings.ColorRange switch
            {
                "Full" => ColorRangeMode.Full,
                "Limited" => ColorRangeMode.Limited,
                _ => ColorRangeMode.Auto,
            };
            _nv12Converter.ColorMatrix = _appSettings.ColorMatrix switch
            {
                "Bt601" => ColorMatrixMode.Bt601,
                "Bt709" => ColorMatrixMode.Bt709,
                _ => ColorMatrixMode.Auto,
            };
            // The converter's new range and matrix take effect on the next frame that is rendered.
            RequestRender();
        }

        private void ColorRangeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns both during a restore and when nothing is selected, since a null
            // SelectedItem does not match the pattern.
            if (_restoringSettings || ColorRangeCombo.SelectedItem is not ComboBoxItem item) return;
            // The Tag string is stored as is and turned into a mode only in
            // ApplyColorSpaceSettings.
            _appSettings.ColorRange = (string)item.Tag;
            QueueSettingsSave();
            ApplyColorSpaceSettings();
        }

        private void ColorMatrixCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_restoringSettings || ColorMatrixCombo.SelectedItem is not ComboBoxItem item) return;
            _appSettings.ColorMatrix = (string)item.Tag;
            QueueSettingsSave();
            ApplyColorSpaceSettings();
        }

        private void VolumeSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_restoringSettings) return;
            // The slider works in percent and the router takes a fraction: 75 becomes 0.75f. No
            // render is requested, since the picture does not change.
            _appSettings.Volume = e.NewValue;
            _audioInputRouter.SetVolume((float)(e.NewValue / 100.0));
            QueueSettingsSave();
        }

        private void BlurSpreadSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_restoringSettings) return;
            // Blur spread goes to the live field unscaled, unlike darken, which is divided by 100.
            _blurSpread = (float)e.NewValue;
            _appSettings.BlurSpread = e.NewValue;
            QueueSettingsSave();
            RequestRender();
        }

        private void DarkenSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_restoringSettings) return;
            // A value rather than a 0/1 flag: a dim ambient backdrop looks quite
            // different from a void one, and this lets the user dial it in.
            _darken = (float)(e.NewValue / 100.0);
            _appSettings.DarkenPercent = e.NewValue;
            QueueSettingsSave();
            RequestRender();
        }

        // Index 0 is the 'Default' entry, which puts back the original system
        // default device. Any other entry applies that device and retargets
        // the system default to it.
        private void MenuAudioOutputCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int selectedIndex = MenuAudioOutputCombo.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected; that case does nothing.
            if (_restoringSettings || selectedIndex < 0) return;
            if (selectedIndex == 0)
            {
                ApplyAudioOutputDefault();
                QueueSettingsSave();
                return;
            }
            // Entries after 'Default' are shifted by one, so combo index 3 is device 2; an index
            // past the device list does nothing.
            if (selectedIndex - 1 >= _audioOutputDevices.Count) return;
            ApplyAudioOutput(selectedIndex - 1);
            QueueSettingsSave();
        }

        private void ApplyAudioOutputDefault()
        {
            // Clearing the saved ID records the Default choice even when no device can be restored
            // below.
            _appSettings.SelectedAudioOutputDeviceId = null;
            // Prefers the default recorded before the first switch, falling back to the current
            // one. It returns if neither is known or the device is no longer listed.
            string? restore = _originalDefaultAudioDeviceId ?? _currentDefaultAudioDeviceId;
            if (string.IsNullOrEmpty(restore) || !_audioOutputDevices.Any(d => d.ID == restore)) return;
            try { _audioSwitcher.SetDefaultPlaybackDevice(restore); }
            catch (Exception) { /* Device may have been unplugged; routing continues. */ }
            RestartRunningAudioRoute();
        }

        private void ApplyAudioOutput(int index)
        {
            MMDevice device = _audioOutputDevices[index];
            _appSettings.SelectedAudioOutputDeviceId = device.ID;
            try
            {
                // ??= records the default only on the first switch, so later switches still
                // restore the first one. If this call throws, the switch on the next line is
                // skipped too.
                _originalDefaultAudioDeviceId ??= AudioDeviceSwitcher.GetCurrentDefaultRenderId();
                _audioSwitcher.SetDefaultPlaybackDevice(device.ID);
            }
            catch (Exception)
            {
                // COM failure; routing continues without retargeting.
            }
            RestartRunningAudioRoute();
        }

        // The router's output binds the default device when the route starts, so a running route
        // is started again on the selected input to play on the new default.
        private void RestartRunningAudioRoute()
        {
            // Index 0 of the input combo is 'None', which gives -1 here, so no restart happens and
            // a stopped route is never started.
            int inputIndex = MenuAudioInputCombo.SelectedIndex - 1;
            if (_audioInputRouter.IsRunning && inputIndex >= 0 && inputIndex < _audioInputDevices.Count)
            {
                ApplyAudioInput(inputIndex);
            }
        }

        private async void TestAudioOutputButton_Click(object sender, RoutedEventArgs e)
        {
            int selected = MenuAudioOutputCombo.SelectedIndex;
            int target;
            // SelectedIndex of -1 goes to the else branch, gives a target of -2 and ends at the
            // "Select an output device first" message.
            if (selected == 0) // 'Default' entry - resolve what Windows calls Default right now.
            {
                target = -1;
                try
                {
                    using var enumerator = new MMDeviceEnumerator();
                    using var currentDefault = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    // FindIndex returns -1 when the current default is not among the listed
                    // outputs, which also leads to the error message.
                    target = _audioOutputDevices.FindIndex(d => d.ID == currentDefault.ID);
                }
                catch { /* Fall through to the error branch below if we couldn't resolve. */ }
            }
            else
            {
                target = selected - 1;
            }

            if (target < 0 || target >= _audioOutputDevices.Count)
            {
                SetStatus(AudioOutputStatusText, "Select an output device first.", MainWindow.StatusKind.Error);
                return;
            }

            SetStatus(AudioOutputStatusText, "Playing a test tone...", MainWindow.StatusKind.Neutral);
            // These start as placeholders so the failure message can tell how far the attempt got
            // before it threw.
            string attemptedFormat = string.Empty;
            string deviceName = "this device";
            try
            {
                MMDevice device = _audioOutputDevices[target];
                deviceName = device.FriendlyName;
                WaveFormat mixFormat = device.AudioClient.MixFormat;
                // Recorded before playback so a failure can report the format tried, e.g. "at
                // 48000 Hz, 2 ch".
                attemptedFormat = $"{mixFormat.SampleRate} Hz, {mixFormat.Channels} ch";
                // A quiet 440 Hz sine, generated at the device's own mix format rather than assuming one.
                var tone = new SignalGenerator(mixFormat.SampleRate, mixFormat.Channels)
                {
                    Gain = 0.25,
                    Frequency = 440,
                    Type = SignalGeneratorType.Sin
                };

                // Shared mode plays alongside other audio on the device; disposing the output at
                // the end of the block releases the device once the tone has stopped.
                using (var output = new WasapiOut(device, AudioClientShareMode.Shared, false, latency: 100))
                {
                    output.Init(tone);
                    output.Play();
                    // The tone lasts about 600 ms; the handler is async, so the UI thread stays
                    // free during the delay.
                    await Task.Delay(600);
                    output.Stop();
                    SetStatus(AudioOutputStatusText, "Tone played. Did you hear it?", MainWindow.StatusKind.Ok);
                }
            }
            catch (Exception playbackFailure)
            {
                // The format is shown only when it was read before the failure.
                string atFormat = attemptedFormat.Length > 0 ? $" at {attemptedFormat}" : string.Empty;
                SetStatus(AudioOutputStatusText, $"Test failed on {deviceName}{atFormat}: {playbackFailure.Message}", MainWindow.StatusKind.Error);
            }
        }

        // Index 0 is the 'None' entry; 1..N map straight back to _audioInputDevices. Selecting 'None' stops routing and persists the removal.
        private void MenuAudioInputCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = MenuAudioInputCombo.SelectedIndex;
            if (_restoringSettings) return;
            // Index 0 ('None'), -1 (no selection) and an index past the device list all stop
            // routing and clear the saved input.
            if (index <= 0 || index - 1 >= _audioInputDevices.Count)
            {
                _audioInputRouter.Stop();
                _appSettings.SelectedAudioInputDeviceId = null;
                SetStatus(AudioInputStatusText, "", MainWindow.StatusKind.Neutral);
                QueueSettingsSave();
                return;
            }
            ApplyAudioInput(index - 1);
            QueueSettingsSave();
        }

        // Shared by selection changes and the Test button.
        private void ApplyAudioInput(int mmIndex)
        {
            // The ID is saved before the route starts, so the choice is kept in the settings.
            MMDevice device = _audioInputDevices[mmIndex];
            _appSettings.SelectedAudioInputDeviceId = device.ID;
            _audioInputRouter.Start(device);
        }

        private void TestAudioInputButton_Click(object sender, RoutedEventArgs e)
        {
            int index = MenuAudioInputCombo.SelectedIndex;
            // Same check as the selection handler, but here an invalid choice only shows an error
            // and does not stop routing.
            if (index <= 0 || index - 1 >= _audioInputDevices.Count)
            {
                SetStatus(AudioInputStatusText, "Select an audio input first.", MainWindow.StatusKind.Error);
                return;
            }
            // Starts the route on the selected input again, whether or not it was already running.
            ApplyAudioInput(index - 1);
            QueueSettingsSave();
            SetStatus(AudioInputStatusText, "Routing live. Make some noise to test it.", MainWindow.StatusKind.Ok);
        }

        // Every setting control routes here; writing the settings file per
        // control action would turn a slider drag into a file write storm, so
        // the write waits for the debounce timer to go quiet.
        private void QueueSettingsSave()
        {
            // Stopping and then starting the timer restarts its interval, so its Tick fires only
            // once the interval passes with no further call; thirty slider changes within one
            // interval lead to a single write.
            _saveDebounceTimer.Stop();
            _saveDebounceTimer.Start();
        }

        private void ResetRenderPipeline()
        {
            // All teardown runs under _drawLock, so other code that takes the same lock cannot see
            // the objects half released.
            lock (_drawLock)
            {
                // Each release sits in its own try, so one failing Dispose does not stop the rest
                // of the teardown.
                try
                { _swapChain?.Dispose(); }
                catch { }
                _swapChain = null;
                try
                {
                    if (FeedPanel != null) FeedPanel.SwapChain = null;
                }
                catch { }
                try
                { _renderDevice?.Dispose(); }
                catch { }
                _renderDevice = null;
                // Resets the render device flags and the attempt counter so that the next device
                // creation starts from scratch.
                _usingSharedRenderDevice = true;
                _gpuInitAttempts = 0;
                _gpuInitExhausted = false;

                try
                { _nv12Converter.Dispose(); }
                catch { }

                DisposeAmbientResources();

                // The feed bitmaps and their surfaces are cleared slot by slot so the arrays keep
                // their length.
                for (int i = 0; i < _feedBitmaps.Length; i++)
                {
                    try
                    { _feedBitmaps[i]?.Dispose(); }
                    catch { }
                    _feedBitmaps[i] = null;
                    _feedBitmapSurfaces[i] = null;
                }
                _converterWriteSlot = 0;
                // -1 means no converted frame is ready; written with Volatile.Write so reads made
                // outside this lock see the reset value.
                Volatile.Write(ref _newestConvertedSlot, -1);
                _lastAdvancedTotal = -1;
                _lastDrawnSlot = -1;
                try
                { _cpuFeedBitmap?.Dispose(); }
                catch { }
                _cpuFeedBitmap = null;
                try
                { _retiredSwapChain?.Dispose(); }
                catch { }
                _retiredSwapChain = null;

                try
                { _rawSurface?.Dispose(); }
                catch { }
                _rawSurface = null;
                DisposeRawTarget();
                DisposeEffectChain();

                // Cleared last, so a render requested during teardown does not run against the
                // released objects.
                Volatile.Write(ref _renderRequested, 0);
            }
        }

        private void MainWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
        {
            // The debounce timer is stopped and the settings are saved here, so a save still
            // waiting on the timer is not lost.
            App.BeginShutdownCountdown();
            _saveDebounceTimer?.Stop();
            SettingsService.Save(_appSettings);
            // Puts the original playback default back before the process is ended on the next
            // line.
            RestoreDefaultAudioDevice();
            KillPlaythruNow();
        }

        // Does nothing unless a device switch recorded the original default.
        private void RestoreDefaultAudioDevice()
        {
            if (_originalDefaultAudioDeviceId == null) return;
            try { _audioSwitcher.SetDefaultPlaybackDevice(_originalDefaultAudioDeviceId); }
            catch { /* Device may have been unplugged by the time we're closing. */ }
        }

        private async void MainWindow_Closed(object sender, WindowEventArgs args)
        {
            App.BeginShutdownCountdown();
            // Timers are stopped first so that none fires while the threads and players below are
            // being released.
            _animTimer?.Stop();
            _quoteCycler?.Stop();
            _phaseTransition?.Stop();
            _statsTimer?.Stop();
            _renderSafetyTimer?.Stop();

            StopCanary();
            StopRenderThread();
            StopConverterThread();
            StopNativePreview();

            _discordPresenceTimer?.Stop();
            _discordPresence?.Dispose();
            _discordPresence = null;

            _saveDebounceTimer?.Stop();

            _menuBackdropPlayer?.Dispose();
            _menuBackdropPlayer = null;

            _settingsBackdropPlayer?.Dispose();
            _settingsBackdropPlayer = null;

            // Set after the timers, threads and players have been stopped.
            _closed = true;

            StopEmergencyQuitHotkey();
            // Saved and restored again here, as on Closing; both calls only write the current
            // state again.
            SettingsService.Save(_appSettings);

            RestoreDefaultAudioDevice();

            // Capture is awaited to a stop before the audio router is disposed.
            await StopCaptureAsync();
            _audioInputRouter.Dispose();

            // CompareExchange with 0 and 0 only reads the counter atomically. The GPU-side objects
            // are released only when the counter is at most 0 and no pipeline rebuild is pending.
            if (Interlocked.CompareExchange(ref _teardownSkips, 0, 0) <= 0 && !_pipelineNeedsRebuild)
            {
                _ambientPass.Dispose();
                DisposeAmbientBitmap();
                _rawSurface?.Dispose();
                _rawSurface = null;
                DisposeRawTarget();
                DisposeVideoWindow();
            }

            _orbPurple?.Dispose();
            _orbTeal?.Dispose();
            _orbBlue?.Dispose();

            // Reached only if every step above completed without throwing.
            CrashSentinel.MarkCleanExit();
        }
    }
}
