using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation; // for Storyboard
using Microsoft.UI.Xaml.Input;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using Windows.Media.Capture.Frames;
using Windows.Media.Capture;
using Windows.Devices.Enumeration;
using Microsoft.UI.Xaml.Media;
using System.Threading;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.UI.Composition;
using System.Numerics;
using System.Linq;
using System;
using Windows.Graphics;
using Playthru;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media.Imaging;

// Create an alias for WinRT Video Capture Device Info
using WinRT_VideoCaptureDeviceInfo = Windows.Devices.Enumeration.DeviceInformation;

namespace Playthru
{
    public sealed partial class MainWindow : Window
    {
        // Tracks animation phases
        private enum IntroPhase
        {
            /// <summary>
            /// Phases only move forward: BootSplash to MainMenu in PlayProjectIntroAsync, then to
            /// Hidden when the fade_out storyboard completes.
            /// </summary>
            BootSplash, // Phase 1 - showing the splash image
            MainMenu,   // Phase 2 - showing main content, with blur
            Hidden      // After animation completes
        }

        public MainWindow()
        {
            InitializeComponent();
            // The size is in physical pixels, so the window takes up less logical space on
            // high-DPI displays.
            AppWindow.Resize(new SizeInt32(1484, 1264));
            // We'll start hidden until the project logo plays successful
            MainContent.Visibility = Visibility.Collapsed;
            // Both stay collapsed until the MainMenu pass of the intro makes them visible.
            AppDropdown.Visibility = Visibility.Collapsed;

            // The intro waits for Loaded so MainContent and TitleBarBlur have an ActualSize when
            // the blur visuals are sized from it.
            _rootGrid.Loaded += async (s, e) =>
            {
                           // Allow UI to render then play animation
            await Task.Yield();     // give WinUI a chance to arrange
            // 32 ms is about two frames at 60 Hz (2 × 16.7 ms).
            await Task.Delay(32);   // let first composite happen
            await PlayProjectIntroAsync();
            };
            
            // play_it_MPS and toggle_with_intentionIC branch on these two flags, so both must
            // start false.
            _videoIsRunning = false;
            _audioIsRunning = false;
            old_weIC();
            LoadDevices();
            ApplySaved();
        }

        private bool _uiInitializing;

    // ---------------------------
    // Settings Persistence
    // ---------------------------
    // Load settings and applies to settings
    private void ApplySaved()
    {
        _uiInitializing = true;
    var settings = SettingsService.Load();

    // Matching is by Id. A saved device that is no longer listed makes FirstOrDefault return null,
    // which clears that selection.
    VideoInputDevicesListView.SelectedItem = devList_inputVideo.FirstOrDefault(d => d.Id == settings.SelectedVideoDeviceId);
    AudioInputDevicesListView.SelectedItem = devList_inputAudio.FirstOrDefault(d => d.Id == settings.SelectedAudioInputDeviceId);
    AudioOutputDevicesListView.SelectedItem = devList_outputAudio.FirstOrDefault(d => d.Id == settings.SelectedAudioOutputDeviceId);

    // Apply vision effect settings
    var blurSlider = (Slider)FindName("BlurSpreadSlider");
    var darkenSlider = (Slider)FindName("DarkenPercentSlider");
    
    // A saved value outside the slider's range is clamped by the slider.
    blurSlider.Value = settings.BlurSpread;
    darkenSlider.Value = settings.DarkenPercent;

        _uiInitializing = false;
    }

    /// <summary>
    /// Builds a full AppSettings from the controls each time, so every save rewrites all fields. A
    /// list with no DeviceItem selected saves null.
    /// </summary>
    private void SaveCurrentSelections()
    {
        var blurSlider = (Slider)FindName("BlurSpreadSlider");
        var darkenSlider = (Slider)FindName("DarkenPercentSlider");
        
        var settings = new AppSettings
        {
            SelectedVideoDeviceId = (VideoInputDevicesListView.SelectedItem as DeviceItem)?.Id,
            SelectedAudioInputDeviceId = (AudioInputDevicesListView.SelectedItem as DeviceItem)?.Id,
            SelectedAudioOutputDeviceId = (AudioOutputDevicesListView.SelectedItem as DeviceItem)?.Id,
            BlurSpread = blurSlider.Value,
            DarkenPercent = darkenSlider.Value
        };
        SettingsService.Save(settings);
    }

    /// <summary>
    /// Read by PlayProjectIntroAsync, BeginAnimation and fade_out to choose what to show or
    /// animate.
    /// </summary>
    private IntroPhase _currentPhase = IntroPhase.BootSplash;
    private Storyboard? _introStoryboard;

    // Plays the intro animation for the current phase
    private async Task PlayProjectIntroAsync()
    {
        // The BootSplash pass awaits the splash storyboard, sets MainMenu and calls this method
        // once more. Stopping the previous storyboard reverts the properties it animated, which is
        // why the MainMenu branch sets opacities explicitly.
        if (_introStoryboard != null)
        {
            _introStoryboard.Stop();
        }

        // Compute blur unconditionally for both phases
        double from = 13.0, darken = 5.0;
        // The chain runs blur, brighten, darken, saturation, contrast. BlackPoint (0,0) with
        // WhitePoint (1,1), Saturation 1 and Contrast 0 pass the image through unchanged at those
        // stages.
        double brighten = 1.0;
        double saturation = 1;
        double contrast = 0;
        // Hard border mode keeps edge pixels opaque instead of blurring them into transparency.
        var etw_blurred_src = new GaussianBlurEffect
        {
            Name = "BlurFX",
            BlurAmount = (float)from,
            BorderMode = EffectBorderMode.Hard,
            Source = new CompositionEffectSourceParameter("source")
        };
        var etw_brightened_src = new BrightnessEffect
        {
            Name = "BrightFX",
            BlackPoint = new Vector2(0.0f, 0.0f),
            WhitePoint = new Vector2(1f, (float)brighten),
            Source = etw_blurred_src
        };
        var etw_darkened_src = new BrightnessEffect
        {
            Name = "DarkenFX",
            BlackPoint = new Vector2(0.0f, 0.0f),
            WhitePoint = new Vector2(1f, (float)darken),
            Source = etw_brightened_src
        };
        var etw_saturated_src = new SaturationEffect
        {
            Name      = "SaturationFX",
            Saturation = (float)saturation,
            Source     = etw_darkened_src
        };
        var etw_contrasted_src = new ContrastEffect
        {
            Name     = "ContrastFX",
            Contrast = (float)contrast,
            Source   = etw_saturated_src
        };

        // Create composition effect brush - need to apply this in both phases
        var factory = _compositor.CreateEffectFactory(etw_contrasted_src,
            new[] { "BlurFX.BlurAmount", "DarkenFX.WhitePoint", "BrightFX.WhitePoint", "SaturationFX.Saturation", "ContrastFX.Contrast" });

        // Apply blur to both MainContent and TitleBar in phase 2
        var mainContentBrush = factory.CreateBrush();
        // Each brush gets its own property set. The names inserted below must match the
        // "EffectName.Property" strings given to the factory, and those must match the Name values
        // in the graph.
        var titleBarBrush = factory.CreateBrush();
        var mainContentVisual = _compositor.CreateSpriteVisual();
        mainContentVisual.Brush = mainContentBrush;
        // The size is copied once here. Later layout changes do not resize this visual.
        mainContentVisual.Size = MainContent.ActualSize;
        // Setting a child visual replaces any earlier one, so the second pass swaps in a new
        // visual.
        ElementCompositionPreview.SetElementChildVisual(MainContent, mainContentVisual);
        var titleBarVisual = _compositor.CreateSpriteVisual();
        titleBarVisual.Brush = titleBarBrush;
        titleBarVisual.Size = TitleBarBlur.ActualSize;
        ElementCompositionPreview.SetElementChildVisual(TitleBarBlur, titleBarVisual);

        if (_currentPhase == IntroPhase.BootSplash)
        {
            // Apply blur animation for boot splash
            mainContentBrush.Properties.InsertVector2("DarkenFX.WhitePoint", new Vector2(1f, (float)darken));
            mainContentBrush.Properties.InsertScalar("BlurFX.BlurAmount", (float)from);
            mainContentBrush.Properties.InsertVector2("BrightFX.WhitePoint", new Vector2(1f, (float)brighten));
            mainContentBrush.Properties.InsertScalar("SaturationFX.Saturation", 1);
            mainContentBrush.Properties.InsertScalar("ContrastFX.Contrast", 0);
            
            titleBarBrush.Properties.InsertVector2("DarkenFX.WhitePoint", new Vector2(1f, (float)darken));
            titleBarBrush.Properties.InsertScalar("BlurFX.BlurAmount", (float)from);
            titleBarBrush.Properties.InsertVector2("BrightFX.WhitePoint", new Vector2(1f, (float)brighten));
            titleBarBrush.Properties.InsertScalar("SaturationFX.Saturation", 1);
            titleBarBrush.Properties.InsertScalar("ContrastFX.Contrast", 0);
            
            // Hide main content in phase 1
            MainContent.Opacity = 0f;
            
            // Always start the splash at opacity 0
            SplashImage.Opacity = 0f;

            // BeginAnimation now updates _introStoryboard to the Phase 1 storyboard.
            await BeginAnimation(
                sourceImage:"ms-appx:///Images/PLAYTHRU_wide.png",
                holdSeconds: 1.5);

            // Only the BootSplash branch recurses, so this happens once.
            _currentPhase = IntroPhase.MainMenu;
            await PlayProjectIntroAsync();
        }
        else if (_currentPhase == IntroPhase.MainMenu)
        {
            // Apply the same blur to both MainContent and TitleBarBlur
            mainContentBrush.Properties.InsertScalar("BlurFX.BlurAmount", (float)from);
            mainContentBrush.Properties.InsertVector2("BrightFX.WhitePoint", new Vector2(1f, (float)brighten));
            mainContentBrush.Properties.InsertScalar("SaturationFX.Saturation", 1);
            mainContentBrush.Properties.InsertScalar("ContrastFX.Contrast", 0);

            titleBarBrush.Properties.InsertScalar("BlurFX.BlurAmount", (float)from);
            titleBarBrush.Properties.InsertVector2("BrightFX.WhitePoint", new Vector2(1f, (float)brighten));
            titleBarBrush.Properties.InsertScalar("SaturationFX.Saturation", 1);
            titleBarBrush.Properties.InsertScalar("ContrastFX.Contrast", 0);
            
            // Show main content in phase 2
            MainContent.Visibility = Visibility.Visible;
            MainContent.Opacity = 1f;
            AppDropdown.Visibility = Visibility.Visible;
            AppDropdown.Opacity = 1f;

            // Ensure ring and splash are hidden in phase 2
            RingRotation.Angle = 0;
            // The ring turns about (256, 256) in its own coordinates.
            RingRotation.CenterX = 256;
            RingRotation.CenterY = 256;
            // The storyboard was stopped at the start of this pass, so the ring and splash are
            // hidden by hand.
            RingVisibility.Opacity = 0.0;
            SplashImage.Opacity = 0.0;
        }
    }

    // Helper method for animation
    private async Task BeginAnimation(string sourceImage, double holdSeconds)
    {
        // Create the storyboard before touching the UI
        _introStoryboard = new Storyboard();

        // Set the splash image
        SplashImage.Source = new BitmapImage(new Uri(sourceImage, UriKind.Absolute));

        // Build the storyboard to do whatever sequence you want
        var splashFade = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromSeconds(1)),
            BeginTime = TimeSpan.Zero
        };

        // Timeline in seconds: splash fades in 0–1, ring fades in 1.5–2.0 and spins 1.5–3.0. The
        // storyboard completes with its last child, at 3.0 s for the BootSplash set. holdSeconds
        // only shifts detailsFade and ringFadeOut; with 1.5 they begin at 1 + 1 + 1.5 = 3.5 s.
        var ringFade = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromSeconds(0.5)),
            BeginTime = TimeSpan.FromSeconds(1.5)
        };

        var spin = new DoubleAnimation
        {
            From = 0,
            To = 360,
            Duration = new Duration(TimeSpan.FromSeconds(1.5)),
            BeginTime = TimeSpan.FromSeconds(1.5)
        };

        var detailsFade = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromSeconds(0.75)),
            BeginTime = TimeSpan.FromSeconds(1 + 1 + holdSeconds)
        };

        var ringFadeOut = new DoubleAnimation
        {
            From = 1,
            To = 0,
            Duration = new Duration(TimeSpan.FromSeconds(0.4)),
            BeginTime = TimeSpan.FromSeconds(1 + 1 + holdSeconds)
        };

        Storyboard.SetTarget(spin, RingRotation);
        Storyboard.SetTargetProperty(spin, "Angle");

        Storyboard.SetTarget(ringFade, RingVisibility);
        Storyboard.SetTargetProperty(ringFade, "Opacity");

        Storyboard.SetTarget(splashFade, SplashImage);
        Storyboard.SetTargetProperty(splashFade, "Opacity");

        Storyboard.SetTarget(detailsFade, MainContent);
        Storyboard.SetTargetProperty(detailsFade, "Opacity");
        Storyboard.SetTarget(detailsFade, AppDropdown);
        Storyboard.SetTargetProperty(detailsFade, "Opacity");

        Storyboard.SetTarget(ringFadeOut, RingVisibility);
        Storyboard.SetTargetProperty(ringFadeOut, "Opacity");

        // The ring animations run in both phases, and the phase picks the rest.
        _introStoryboard.Children.Add(ringFade);
        _introStoryboard.Children.Add(spin);
        if (_currentPhase == IntroPhase.BootSplash)
        {
            _introStoryboard.Children.Add(splashFade);
        }
        else
        {
            _introStoryboard.Children.Add(detailsFade);
            _introStoryboard.Children.Add(ringFadeOut);
        }

        //   Hook the completed-event and let the task suspend until it actually fires
        var tcs = new TaskCompletionSource<bool>();
        // TrySetResult means a second Completed raise cannot throw.
        _introStoryboard.Completed += (sender, e) => tcs.TrySetResult(true);

        //   Finally kick off the animation
        _introStoryboard.Begin();
        // If the storyboard is stopped before it finishes, Completed is not raised and this await
        // does not return.
        await tcs.Task;
    }

        // Mini PlayThru station

        private static AudioDeviceSwitcher deviceSwitcher = new AudioDeviceSwitcher();
        private static MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();

        // Switch Monitor
        private void SetDefaultPlaybackDevice(string deviceId)
        {
            deviceSwitcher.SetDefaultPlaybackDevice(deviceId);
        }


        /// <summary>
        /// The lists are only appended to here, never cleared, so a second call would add
        /// duplicates.
        /// </summary>
        private async void LoadDevices()
        {
            // Worker function
            async Task loadDevsInCategory(DeviceClass IClassType, string Filter = "")
            {
                var _initList = await DeviceInformation.FindAllAsync(IClassType);
                foreach(DeviceInformation device in _initList)
                {
                    DeviceItem newDevItm = new DeviceItem { Id = device.Id, Name = device.Name, Description = "Cross Platform" };                    // Placeholder description by platform
                    // Contains is a case-sensitive ordinal match, so audio devices are skipped
                    // only when the name contains "Mini PlayThru" exactly. The unfiltered video
                    // pass instead drops names containing "vcam" in any case.
                    if (Filter != "") // Apply filter if the calling routine wants one applied
                    {
                        if(!newDevItm.Name.Contains(Filter)) // Only add the device that do not contain filter; e.g. because it's a Playthru device
                        {
                            newDevItm.Id = device.Id;
                            newDevItm.Name = device.Name;
                            // Add Device to Generic and Class-specific lists
                            if (IClassType == DeviceClass.VideoCapture) devList_inputVideo.Add(newDevItm);
                            if (IClassType == DeviceClass.AudioCapture) devList_inputAudio.Add(newDevItm);
                            if (IClassType == DeviceClass.AudioRender)  devList_outputAudio.Add(newDevItm);
                        }
                    }
                    else
                    {
                        // Add Video
                        if (IClassType == DeviceClass.VideoCapture)
                        {
                            // Don't include OBS VCam, etc ...
                            if(!newDevItm.Name.ToLower().Contains("vcam"))
                                devList_inputVideo.Add(newDevItm);
                        }

                        // Add Audio
                        if (IClassType == DeviceClass.AudioCapture) devList_inputAudio.Add(newDevItm);
                        if (IClassType == DeviceClass.AudioRender)  devList_outputAudio.Add(newDevItm);
                    } // Filter Applicable
                } // Foreach device
            } // loadDevsInCategory

            // Call worker to populate list
            await loadDevsInCategory(DeviceClass.VideoCapture);
            await loadDevsInCategory(DeviceClass.AudioCapture, "Mini PlayThru");
            await loadDevsInCategory(DeviceClass.AudioRender, "Mini PlayThru");

            // Call list-viewers bindings to these lists
            VideoInputDevicesListView.DataContext        = devList_inputVideo;
            AudioInputDevicesListView.ItemsSource        = devList_inputAudio;
            AudioOutputDevicesListView.ItemsSource       = devList_outputAudio;

            // Set to List Viewer to Be in the First Position
            if (VideoInputDevicesListView.Items.Count > 0)
                VideoInputDevicesListView.SelectedIndex = 0;
            if (AudioInputDevicesListView.Items.Count > 0)
                AudioInputDevicesListView.SelectedIndex = 0;
            if (AudioOutputDevicesListView.Items.Count > 0)
                AudioOutputDevicesListView.SelectedIndex = 0;




        }
        #region Start MiniPlaythru Video

            /// <summary>
            /// Always returns 0. The video flag is set only while a preview reader exists.
            /// </summary>
            private int StartMiniPlayThru()
            {
                
                if (_mfPreview != null)
                {
                    SelectedVideo = VideoInputDevicesListView.SelectedItem as WinRT_VideoCaptureDeviceInfo;
                    _videoIsRunning = true;
                }
                else
                {
                    _videoIsRunning = false;
                }

                return 0;
            }
            private int EndMiniPlayThru()
            {
                if (_mfPreview != null)
                {
                    // StopAsync is not awaited, so the reader is released as soon as the stop is
                    // requested.
                    _ = _mfPreview.StopAsync();
                    _mfPreview = null!;
                    _videoIsRunning = false;
                }

                return 0;
            }

        #endregion

        #region Start MiniPlaythru Audio
        /// <summary>
        /// Returns 1 when either list's device cannot be resolved, otherwise 0.
        /// </summary>
        private int StartMiniPlayThruAudio()
        {
            var inputMmDevice = GetMMDeviceFromListView(AudioInputDevicesListView);
            var outputMmDevice = GetMMDeviceFromListView(AudioOutputDevicesListView);
            System.Diagnostics.Debug.WriteLine("Reached StartMiniPlayThruAudio");
            if (inputMmDevice == null || outputMmDevice == null)
            {
                _audioIsRunning = false;
                return 1; // Device not found
            }

            // Cleanly stop existing audio routing
            _wasapiCapture?.StopRecording();
            _player?.Stop();
            _inputRouter?.Stop();

            System.Diagnostics.Debug.WriteLine("Reached _inputRouter");
            _inputRouter = new AudioInputRouter();
            _inputRouter.Start(inputMmDevice);
            System.Diagnostics.Debug.WriteLine("Finished Calling _inputRouter");
            // This changes the Windows default playback device for all three roles, which affects
            // other apps too.
            SetDefaultPlaybackDevice(outputMmDevice.ID);
            System.Diagnostics.Debug.WriteLine("After _inputRouter");
            // === Show device info in the new InfoPanel ===
            if (VideoInputDevicesListView.SelectedItem is DeviceItem videoDevice)
            {
                DevicePropertiesInfoPanel.CurrentDeviceName.Text = videoDevice.Name;
                DevicePropertiesInfoPanel.CurrentDeviceInfo.Text  = $"üì∑ {videoDevice.Description}";
            }

            var outputDevice = GetMMDeviceFromListView(AudioOutputDevicesListView);
            if (outputDevice != null)
            {
                DevicePropertiesInfoPanel.OutputDeviceName.Text = outputDevice.FriendlyName;
                // A 48000 Hz mix format shows as 48000 / 1000.0 = "48kHz".
                DevicePropertiesInfoPanel.OutputDeviceInfo.Text  = $"üîä {outputDevice.State}, {outputDevice.AudioClient.MixFormat.SampleRate / 1000.0}kHz";
            }
            // Selections are saved only after both devices resolved and routing started.
            SaveCurrentSelections();

            // === Fade out UI elements ===
            fade_out(this);

            OutputDetails.IsOpen = false; // Close the output device details pane if it was open
            _audioIsRunning = true;
            return 0;
        }
        #endregion

        #region Stop MiniPlaythru Audio
        /// <summary>
        /// Always returns 0. It stops the router and releases the loopback objects even when audio
        /// was not running.
        /// </summary>
        private int StopMiniPlayThruAudio()
        {
            // === Determine whether a video device is actually running ===
            bool videoStillRunning = VideoInputDevicesListView?.SelectedItem is WinRT_VideoCaptureDeviceInfo;

            // === Clean playback + capture based on combined state ===
            if (_audioIsRunning && !videoStillRunning)
            {
                _wasapiCapture?.StopRecording();
                _player?.Stop();
            }

            // === Clean up objects ===
            _inputRouter?.Stop();
            // Each field is cleared after Dispose so a later stop does not dispose it twice.
            if (_player != null)         { _player.Dispose();         _player = null; }
            if (_wasapiCapture != null)  { _wasapiCapture.Dispose();  _wasapiCapture = null; }
            if (_renderer != null)       { _renderer.Dispose();       _renderer = null!; }

            // === Clear device info panels ===
            DevicePropertiesInfoPanel.OutputDeviceName.Text = "No Device Selected";
            DevicePropertiesInfoPanel.OutputDeviceInfo.Text = "";

            _audioIsRunning = false;
            return 0;
        }
        #endregion

        private void VideoInputDevicesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _ = e; // required by signature, suppress warning
            // Saves on every selection change, including changes made from code.
            SaveCurrentSelections();
            if (VideoInputDevicesListView.SelectedItem is DeviceItem videoDevice)
            {
                    DevicePropertiesInfoPanel.CurrentDeviceName.Text = videoDevice.Name;
                    DevicePropertiesInfoPanel.CurrentDeviceInfo.Text = $"üì∑ App Thinks it's {videoDevice.Description}";
            }
            else 
            {
                DevicePropertiesInfoPanel.CurrentDeviceName.Text = "No Device Selected";
                DevicePropertiesInfoPanel.CurrentDeviceInfo.Text = "";
            }
        }

        private void AudioInputDevicesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _ = e; _ = sender; // required by signature, suppress warning
            SaveCurrentSelections();
            if (AudioInputDevicesListView.SelectedItem is DeviceItem audioDevice)
            {
                    DevicePropertiesInfoPanel.CurrentDeviceName.Text = audioDevice.Name;
                    DevicePropertiesInfoPanel.CurrentDeviceInfo.Text = $" App Thinks it's {audioDevice.Description}"; // DeviceInformation doesn't have sample rate/state
            }
            else if(VideoInputDevicesListView.SelectedItem is DeviceItem videoDeviceItem) 
            {
                // If audio device's not pre-connected, use the Video Input's
                // Get the information about the Video Device and then use that
                var videoDetails = videoDeviceItem.VideoDevice?.DeviceDetails;
                // When the video item has no device details, the info panel keeps its previous
                // text.
                if (videoDetails != null)
                {
                    // Adjusting console text to reflect if video device has associated audio available
                    DevicePropertiesInfoPanel.CurrentDeviceName.Text = videoDeviceItem.Name;
                    DevicePropertiesInfoPanel.CurrentDeviceInfo.Text = $"üì∑ No Associated Audio Input";
                    // Not adjusting Destination Device text since it hasn't changed from entry into UI
                }

            }
            else // Neither Audio nor Video Device Are Pre-connected, thus update text to reflect not to expect anything out of buttons being pressed!
            {
                DevicePropertiesInfoPanel.CurrentDeviceName.Text = "‚ö†Ô∏è No Devices Found Available";
                DevicePropertiesInfoPanel.CurrentDeviceInfo.Text = "";
                // Not adjusting Destination Device text since it hasn't changed from entry into UI
            }
        }

        /// <summary>
        /// Fade out the main content that's not part of default UX,
        /// toggling only on the first MiniPlayThru Device selection of a new sesh;
        /// No need to continually shut it down if/when the user switches devices ...
        /// No need to bring it back online if ever the UI is refreshed either.
        /// Only restart when the user terminates the same existing Video Device ...
        /// </summary>
        private void fade_out(MainWindow objMainMenu)
        {
            _ = objMainMenu; // required by signature, suppress warning
            // Fade out the main content so it doesn't distract during playback
            if (_currentPhase == IntroPhase.MainMenu || _currentPhase == IntroPhase.Hidden)
            {
                // Each fade starts from the element's current opacity, so there is no jump.
                var storyboard = new Storyboard();

                // Fade out main menu
                var mainFadeOut = new DoubleAnimation
                {
                    From = MainContent.Opacity,
                    To = 0,
                    Duration = new Duration(TimeSpan.FromSeconds(0.3))
                };
                Storyboard.SetTarget(mainFadeOut, MainContent);
                Storyboard.SetTargetProperty(mainFadeOut, "Opacity");
                storyboard.Children.Add(mainFadeOut);

                // Fade out dropdown menus, looks like we have to hide it
                var dropdownFadeOut = new DoubleAnimation
                {
                    From = AppDropdown.Opacity,
                    To = 0,
                    Duration = new Duration(TimeSpan.FromSeconds(0.3))
                };
                Storyboard.SetTarget(dropdownFadeOut, AppDropdown);
                Storyboard.SetTargetProperty(dropdownFadeOut, "Opacity");
                storyboard.Children.Add(dropdownFadeOut);

                // A DoubleAnimation cannot change Visibility, so the elements are collapsed once
                // the fade ends, and Hidden records that.
                storyboard.Completed += (s, e) =>
                {
                    MainContent.Visibility = Visibility.Collapsed;
                    AppDropdown.Visibility = Visibility.Collapsed;
                    _currentPhase = IntroPhase.Hidden;
                };

                storyboard.Begin();
            }
        }

        /// <summary>
        /// Starts or stops the video or audio pipeline for the selected devices.
        /// </summary>
        private void play_it_MPS(MediaSourceType sourceType, int INPUT_INDEX, int OUTPUT_INDEX)
        {
            // Does nothing unless all three lists have a DeviceItem selected. Selections are saved
            // before any start or stop.
            if (VideoInputDevicesListView.SelectedItem is DeviceItem inputVideo 
            && AudioInputDevicesListView.SelectedItem is DeviceItem inputAudio 
            && AudioOutputDevicesListView.SelectedItem is DeviceItem outputAudio
            ) // ensure input is selected
            {
                MediaSourceType mediaSource = sourceType;
                SaveCurrentSelections();
                if (mediaSource == MediaSourceType.VideoFrame)
                {
                    // Neither pipeline running, or exactly one: start this source. Both running:
                    // restart only when the selected device name differs from the recorded one.
                    if (_videoIsRunning == false && _audioIsRunning == false)
                    {
                        start_it_MPS(mediaSource);
                        toggle_Audio_and_Video_LEDs(0f, 1f);
                    }
                    else if ((_videoIsRunning == true && _audioIsRunning == false) ||
                        (_videoIsRunning == false && _audioIsRunning == true)) // Start 2nd Part of Video or Audio Pipeline
                    {
                        start_it_MPS(mediaSource);
                        toggle_Audio_and_Video_LEDs(0f, 1f);
                    }
                    else if ((_videoIsRunning && _audioIsRunning) &&
                        (VideoInputDevicesListView.SelectedItem is DeviceItem videoDevice &&
                         AudioInputDevicesListView.SelectedItem is DeviceItem audioDevice)) // Check if video on then both wired to proper devices with this click
                    {
                        // A null recorded item counts as different, so the pipeline starts.
                        if (!(_devItem_InputVideo_Selected?.Name.Equals(videoDevice.Name) ?? false))
                            start_it_MPS(mediaSource);
                            toggle_Audio_and_Video_LEDs(0f, 1f);
                    }
                    else // Disconnect and switch everything off
                    {
                        stop_it_MPS(mediaSource);
                        toggle_Audio_and_Video_LEDs(1f, 0f);
                    }
                }
                else if (mediaSource == MediaSourceType.Audio)
                {
                    if (_videoIsRunning == false && _audioIsRunning == false)
                    {
                        start_it_MPS(mediaSource);
                        toggle_Audio_and_Video_LEDs(0f, 1f);
                    }
                    else if ((_videoIsRunning == true && _audioIsRunning == false) ||
                        (_videoIsRunning == false && _audioIsRunning == true)) // Start 2nd Part of Video or Audio Pipeline
                    {
                        start_it_MPS(mediaSource);
                        toggle_Audio_and_Video_LEDs(0f, 1f);
                    }
                    else if ((_videoIsRunning && _audioIsRunning) &&
                        (VideoInputDevicesListView.SelectedItem is DeviceItem videoDevice &&
                         AudioInputDevicesListView.SelectedItem is DeviceItem audioDevice)) // Check if video on then both wired to proper devices with this click
                    {
                        if (!(_devItem_InputAudio_Selected?.Name.Equals(audioDevice.Name) ?? false))
                            start_it_MPS(mediaSource);
                            toggle_Audio_and_Video_LEDs(0f, 1f);
                    }
                    else // Disconnect and switch everything off
                    {
                        stop_it_MPS(mediaSource);
                        toggle_Audio_and_Video_LEDs(1f, 0f);
                    }
                }
            }
        }

    // Re-use MediaFrameReader when possible
    private MediaFrameReader? _mfReader = null!; // Mini-PlayThru Device's MF Reader
    private MediaFrameReader? _mfPreview = null!; // Mini-PlayThru Preview Box's MF Reader


    private WasapiCapture? _wasapiCapture = null!;
    private BufferedWaveProvider? _buffer = null!;
    private WaveOutEvent? _player = null!;
    private MMDevice? _renderer = null!;
    /// <summary>
    /// Replaced on each audio start. The old router is stopped first, and its Dispose only calls
    /// Stop.
    /// </summary>
    private AudioInputRouter _inputRouter = null!; 

    /// <summary>
    /// Set only by the start and stop paths. The toggle and play_it_MPS read them to choose the
    /// next step.
    /// </summary>
    private bool _videoIsRunning; // easier to Show Video is Good or Not flag @ given time
    private bool _audioIsRunning; // easier to Show Audio is Good or Not flag @ given time

    // Stop Video -- Part of Toggle Design for Mini PlayThru
    private void stop_it_MPS(MediaSourceType sourceType)
    {

        // Any source type other than VideoFrame or Audio stops both pipelines.
        MediaSourceType mediaSource = sourceType;
        if(mediaSource == MediaSourceType.VideoFrame)
        {
            _ = EndMiniPlayThru();
                old_weIC(); // ensure it's done (of course)
        }
        else if(mediaSource == MediaSourceType.Audio)
        {
            StopMiniPlayThruAudio();
        }
        else
        {
            _ = EndMiniPlayThru();
            StopMiniPlayThruAudio();
        }
    }

    // ---------------------------
    // Start It
    // ---------------------------
    private void start_it_MPS(MediaSourceType sourceType)
    {
        // Any source type other than VideoFrame or Audio starts both. The audio start's return
        // code is not checked.
        MediaSourceType mediaSource = sourceType;
        if(mediaSource == MediaSourceType.VideoFrame)
        {
            old_weIC(); // ensure video called at start
            _ = StartMiniPlayThru();
        }
        else if(mediaSource == MediaSourceType.Audio)
        {
            old_weIC();
            StartMiniPlayThruAudio();
        }
        else
        {
            _ = StartMiniPlayThru();
            StartMiniPlayThruAudio();
        }
    }

    // ---------------------------
    // Start Loopback
    // ---------------------------
    private async Task StartLoopbackAsync()
    {
        // This runs on a thread-pool thread, so nothing in here may touch UI elements.
        await Task.Run(() =>
        {
            _wasapiCapture?.StopRecording();
            _player?.Stop();

            // With no device given, WasapiCapture opens the default capture endpoint. It asks for
            // 48 kHz mono 16-bit.
            _wasapiCapture = new WasapiCapture
            {
                ShareMode = AudioClientShareMode.Shared,
                WaveFormat = new WaveFormat(48000, 1)
            };

        // 125 ms at 48000 Hz mono 16-bit is 48000 × 2 × 0.125 = 12000 bytes. When the buffer is
        // full, new samples are dropped instead of throwing, and ReadFully pads reads with silence
        // so playback never reaches end of stream.
        _buffer = new BufferedWaveProvider(_wasapiCapture.WaveFormat)
        {
            BufferDuration = TimeSpan.FromMilliseconds(125),   // ‚úÖ longer buffer
            DiscardOnBufferOverflow = true,
            ReadFully = true                                   // ‚úÖ avoids jitter
        };

            // Raised on the capture thread, and it only hands bytes to the buffer.
            _wasapiCapture.DataAvailable += (s, a) =>
            {
                System.Diagnostics.Debug.WriteLine($"[INPUT] Bytes: {a.BytesRecorded}");
                _buffer.AddSamples(a.Buffer, 0, a.BytesRecorded);
            };

            // 100 ms over 2 buffers gives about 50 ms per buffer, which is 4800 bytes at this
            // format.
            _player = new WaveOutEvent
            {
                NumberOfBuffers = 2,
                DesiredLatency = 100
            };
            _player.Init(_buffer);
            _player.Play();

            // Capture starts after playback, so the player is already pulling when the first data
            // arrives.
            _wasapiCapture.StartRecording();
        });
    }

    // === Load and Start Both Devices ===
    private async void toggle_with_intentionIC(object sender, RoutedEventArgs e)
    {
        _ = sender;
        _ = e;
        // The flags set the order: the running pipeline is handled first, then the other. Awaits
        // resume on the UI thread through the context set in Main.
        if (_videoIsRunning && _audioIsRunning) // Switch everything off
        {
            play_it_MPS(MediaSourceType.VideoFrame, 0, 0); // trying to avoid re-running the whole pipeline just for one of them
            play_it_MPS(MediaSourceType.Audio, 0, 0);
            toggle_Audio_and_Video_LEDs(1f, 1f);
        }
        else if (_videoIsRunning && !_audioIsRunning) // Switch Video devices on, or reset video
        {
            play_it_MPS(MediaSourceType.VideoFrame, 0, 0); // trying to avoid re-running the whole pipeline just for one of them
            // The 50 ms pause separates the two play_it_MPS stages.
            await Task.Delay(50); // Minor delay
            play_it_MPS(MediaSourceType.Audio, 0, 0);
        }
        else if (!_videoIsRunning && _audioIsRunning) // Switch Audio devices on, or reset audio
        {
            play_it_MPS(MediaSourceType.Audio, 0, 0);
            await Task.Delay(50); // Minor delay
            play_it_MPS(MediaSourceType.VideoFrame, 0, 0); 
        }
        else // !_videoIsRunning && !_audioIsRunning, switch both devices on
        {
            play_it_MPS(MediaSourceType.VideoFrame, 0, 0); // trying to avoid re-running the whole pipeline just for one of them
            await Task.Delay(50); // Minor delay
            play_it_MPS(MediaSourceType.Audio, 0, 0);
        }
    }
    }
}
