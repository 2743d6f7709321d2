/*
 * Builds the main window's whole visual tree in code. InitializeComponent creates every control,
 * stores each one in the fields below, wires its events to handlers and sets the root grid as the
 * window's content. The root grid stacks six layers in one cell, with the video feed at the bottom
 * and the update banner on top. The stats, menu, settings and banner layers start collapsed, and
 * the startup intro starts visible. Each Build method fills one layer or tab and runs once, from
 * InitializeComponent or from BuildSettingsOverlay. Row, Column, GradeRow and the two Describe
 * overloads are small helpers that lay out children and set headers, ranges and item tags.
 */
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace Playthru
{
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
    {
        /// <summary>
        /// Number of diagnostic toggles that BuildContextMenu creates. Its loop reads the
        /// diagnostics table by index up to this count, so the count must not exceed the table's 15
        /// entries or indexing throws. A smaller value leaves the last entries out of the menu
        /// without any error.
        /// </summary>
        private const int DiagnosticsToggleCount = 15;

        private Grid RootGrid;
        private MenuFlyout ContextMenu;
        /// <summary>
        /// Fades the startup overlay's opacity to zero over 500 ms, and its Completed event goes to
        /// StartupFadeOut_Completed.
        /// </summary>
        private Storyboard StartupFadeOut;
        /// <summary>
        /// BuildMenuOverlay fills this with the card's fade and slide, so it must exist before that
        /// method runs, which is why InitializeComponent creates it first.
        /// </summary>
        private Storyboard MenuShowStoryboard;
        /// <summary>
        /// Unlike the other fixed context menu entries, these two toggles are kept in fields, so
        /// their check state can be read or set outside BuildContextMenu.
        /// </summary>
        private ToggleMenuFlyoutItem StatsMenuItem;
        private ToggleMenuFlyoutItem NativePreviewMenuItem;
        private CanvasSwapChainPanel FeedPanel;
        /// <summary>
        /// Starts collapsed and sits over the feed but under the intro, menu, settings and banner
        /// layers.
        /// </summary>
        private Border StatsOverlay;
        private Grid StartupOverlay;
        private Grid MenuOverlay;
        private Grid SettingsOverlay;
        private Border UpdateBanner;
        private FontIcon UpdateBannerIcon;
        private TextBlock UpdateBannerText;
        private StackPanel UpdateBannerDots;
        private Button UpdateDownloadButton;
        private Button UpdateLaterButton;
        private MediaPlayerElement SettingsBackdropLoop;
        private Border SettingsCard;
        private Canvas SettingsMatrixLayer;
        private ScrollViewer SettingsScroll;
        private TextBlock SettingsTitleText;
        private Border UpdatedNoticePanel;
        private StackPanel VideoTabPanel;
        private StackPanel QualityTabPanel;
        private StackPanel AudioTabPanel;
        private CheckBox SkipStartupIntroCheck;
        private CheckBox HideMenuOnAutoStartCheck;
        private CheckBox DiscordPresenceCheck;
        private Button SettingsDoneButton;
        private Slider VolumeSlider;
        private Slider NoiseReductionSlider;
        private Slider SharpenSlider;
        private ComboBox AntiAliasingCombo;
        private TextBlock AntiAliasingStatusText;
        private Slider SmaaStrengthSlider;
        private Slider GradeBlueSlider;
        private Slider GradeGreenSlider;
        private Slider GradeRedSlider;
        private Slider GradeSaturationSlider;
        private Slider GradeTintSlider;
        private Slider GradeTemperatureSlider;
        private Slider GradeHighlightsSlider;
        private Slider GradeMidtonesSlider;
        private Slider GradeShadowsSlider;
        private TextBox PresetNameBox;
        private ComboBox PresetCombo;
        private TextBlock PresetStatusText;
        private Slider SaturationSlider;
        private Slider VibranceSlider;
        private Slider ContrastSlider;
        private ComboBox ColorRangeCombo;
        private ComboBox ColorMatrixCombo;
        private Slider BlurSpreadSlider;
        private Slider DarkenSlider;
        private Button VideoTabButton;
        private Button QualityTabButton;
        private Button AudioTabButton;
        private TextBlock UpdatedNoticeText;
        private Border MenuCard;
        /// <summary>
        /// The menu storyboard animates this transform's Y. A render transform moves the card on
        /// screen without changing its layout slot.
        /// </summary>
        private TranslateTransform MenuCardTransform;
        private Grid StepHost;
        private Button BackButton;
        private Button NextButton;
        /// <summary>
        /// Wizard copies of the settings overlay's start-up check boxes. Each copy is wired to the
        /// same handler as its settings twin, and the handler gets the box as its sender.
        /// </summary>
        private CheckBox WizardSkipStartupIntroCheck;
        private CheckBox WizardHideMenuOnAutoStartCheck;
        private CheckBox WizardDiscordPresenceCheck;
        /// <summary>
        /// The three step panels share StepHost's single cell.
        /// </summary>
        private StackPanel Step1Panel;
        private StackPanel Step2Panel;
        private StackPanel Step3Panel;
        private TextBlock AudioOutputStatusText;
        private ComboBox MenuAudioOutputCombo;
        private Button TestAudioOutputButton;
        private TextBlock AudioInputStatusText;
        private ComboBox MenuAudioInputCombo;
        private Button TestAudioInputButton;
        private TextBlock VideoStatusText;
        private Border TestPreviewFrame;
        private Image TestPreviewImage;
        private ComboBox MenuVideoCombo;
        private Button TestVideoButton;
        private TextBlock MenuTitleText;
        private TextBlock StepCountText;
        private TextBlock StepSubtitleText;
        private FontIcon StepIcon;
        private TextBlock StepTitleText;
        private Border StepBadge1;
        private TextBlock StepLabel1;
        private TextBlock StepBadgeText1;
        private Border StepBadge2;
        private TextBlock StepLabel2;
        private TextBlock StepBadgeText2;
        private Border StepBadge3;
        private TextBlock StepLabel3;
        private TextBlock StepBadgeText3;
        private Image MenuBackgroundStill;
        private MediaPlayerElement MenuBackgroundLoop;
        private CanvasControl StartupCanvas;
        private TextBlock StatsText;

        /// <summary>
        /// Creates every layer and stores it in its field, then adds the layers to RootGrid in
        /// drawing order. A Grid renders later children above earlier ones, so the order FeedPanel,
        /// StatsOverlay, StartupOverlay, MenuOverlay, SettingsOverlay, UpdateBanner puts the banner
        /// over everything and the feed under everything. The storyboards are created before
        /// BuildMenuOverlay because it adds its animations to MenuShowStoryboard. The intro fade
        /// sets no From, so it starts from whatever opacity the overlay has when StartupFadeOut
        /// begins. Content is assigned last, once the tree is complete.
        /// </summary>
        private void InitializeComponent()
        {
            RootGrid = new Grid();
            // The brushes the wizard, the settings tabs and the status lines look up by key.
            RootGrid.Resources["AccentBrush"] = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x8B, 0x5C, 0xF6));
            RootGrid.Resources["PanelBorderBrush"] = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x3A, 0x3A, 0x4A));
            RootGrid.Resources["TextPrimaryBrush"] = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xE6, 0xE6, 0xF5));
            RootGrid.Resources["TextSecondaryBrush"] = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xA0, 0xA0, 0xB4));
            RootGrid.Resources["StatusOkBrush"] = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x4A, 0xDE, 0x80));
            RootGrid.Resources["StatusErrBrush"] = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xF8, 0x71, 0x71));

            StartupFadeOut = new Storyboard();
            StartupFadeOut.Completed += StartupFadeOut_Completed;
            MenuShowStoryboard = new Storyboard();

            BuildContextMenu();

            FeedPanel = new CanvasSwapChainPanel();
            FeedPanel.DoubleTapped += FeedPanel_DoubleTapped;
            FeedPanel.RightTapped += FeedPanel_RightTapped;

            StatsText = new TextBlock();
            StatsOverlay = new Border { Child = StatsText };
            StatsOverlay.Visibility = Visibility.Collapsed;

            StartupCanvas = new CanvasControl();
            StartupCanvas.Draw += StartupCanvas_Draw;
            StartupOverlay = new Grid();
            StartupOverlay.Children.Add(StartupCanvas);
            // The intro lets taps through to the feed below, where a right tap or double tap ends it.
            StartupOverlay.IsHitTestVisible = false;
            var startupFade = new DoubleAnimation { To = 0, Duration = TimeSpan.FromMilliseconds(500) };
            Storyboard.SetTarget(startupFade, StartupOverlay);
            Storyboard.SetTargetProperty(startupFade, "Opacity");
            StartupFadeOut.Children.Add(startupFade);

            BuildMenuOverlay();
            BuildSettingsOverlay();
            BuildUpdateBanner();

            RootGrid.Children.Add(FeedPanel);
            RootGrid.Children.Add(StatsOverlay);
            RootGrid.Children.Add(StartupOverlay);
            RootGrid.Children.Add(MenuOverlay);
            RootGrid.Children.Add(SettingsOverlay);
            RootGrid.Children.Add(UpdateBanner);

            Content = RootGrid;
        }

        /// <summary>
        /// Fills the right-tap flyout with eight fixed entries, then the diagnostic toggles, in the
        /// order they are added: 23 items in all when the table is full. Each fixed entry has its
        /// own click handler. Of the fixed entries, only the Stats and Native preview toggles are
        /// kept in fields.
        /// </summary>
        private void BuildContextMenu()
        {
            ContextMenu = new MenuFlyout();

            var settingsItem = new MenuFlyoutItem();
            settingsItem.Text = "Settings";
            settingsItem.Click += SettingsMenuItem_Click;
            ContextMenu.Items.Add(settingsItem);

            var returnToMenuItem = new MenuFlyoutItem();
            returnToMenuItem.Text = "Return to menu";
            returnToMenuItem.Click += ReturnToMenuItem_Click;
            ContextMenu.Items.Add(returnToMenuItem);

            // A ToggleMenuFlyoutItem flips its own IsChecked when clicked, so StatsMenuItem_Click
            // can read the new state from the item itself.
            StatsMenuItem = new ToggleMenuFlyoutItem();
            StatsMenuItem.Text = "Stats for nerds";
            StatsMenuItem.Click += StatsMenuItem_Click;
            ContextMenu.Items.Add(StatsMenuItem);

            NativePreviewMenuItem = new ToggleMenuFlyoutItem();
            NativePreviewMenuItem.Text = "Native preview window (test)";
            NativePreviewMenuItem.Click += NativePreviewMenuItem_Click;
            ContextMenu.Items.Add(NativePreviewMenuItem);

            var checkForUpdatesItem = new MenuFlyoutItem();
            checkForUpdatesItem.Text = "Check for updates";
            checkForUpdatesItem.Click += CheckForUpdatesMenuItem_Click;
            ContextMenu.Items.Add(checkForUpdatesItem);

            var resetSettingsItem = new MenuFlyoutItem();
            resetSettingsItem.Text = "Reset settings";
            resetSettingsItem.Click += ResetSettingsMenuItem_Click;
            ContextMenu.Items.Add(resetSettingsItem);

            var copyDiagnosticsItem = new MenuFlyoutItem();
            copyDiagnosticsItem.Text = "Copy diagnostics";
            copyDiagnosticsItem.Click += CopyDiagnosticsMenuItem_Click;
            ContextMenu.Items.Add(copyDiagnosticsItem);

            var forceCrashItem = new MenuFlyoutItem();
            forceCrashItem.Text = "Force crash (test)";
            forceCrashItem.Click += ForceCrashMenuItem_Click;
            ContextMenu.Items.Add(forceCrashItem);

            // Diagnostics toggles live in the app menu flyout; each fires the same handler.
            // They are the video window menu's entries 10 to 24 in its order, each Tag the key
            // ApplyDiagnosticToggle switches and each check mark the switch's starting value.
            var diagnostics = new (string Text, string Key, bool On)[]
            {
                ("Background blur", "blur", _diagBlur),
                ("Background darkening", "darken", _diagDarken),
                ("On-canvas readout", "readout", _diagReadout),
                ("Effects chain", "effects", _diagEffects),
                ("XAML frame metrics", "xamlmetrics", _diagXamlMetrics),
                ("Stats sampling (500ms)", "statstimer", _diagStatsTimer),
                ("Target check (250ms)", "safetytimer", _diagSafetyTimer),
                ("AUDIO: capture and route (test)", "audio", _diagAudio),
                ("FEED: hidden, draw pattern instead (test)", "synthetic", _diagSynthetic),
                ("CONVERT: CPU instead of video processor (test)", "cpuconvert", _diagCpuConvert),
                ("PIPELINE: CPU only, no converter at all (test)", "cpupipeline", _diagCpuPipeline),
                ("RENDER: own chain, own window (normal)", "rawchain", _diagRawChain),
                ("RENDER: video processor draws the frame (normal)", "rawdraw", _diagRawComposite),
                ("RENDER: video in its own window (normal)", "videowindow", _diagVideoWindow),
                ("LOG: stage markers in the debugger (the file always records)", "stages", CrashHandler.EchoToDebugger),
            };
            // The _diag fields and CrashHandler.EchoToDebugger are read once, when the table above
            // is built. Each check mark therefore shows the value at that moment, and nothing in
            // this method updates the marks afterward.
            for (int i = 0; i < DiagnosticsToggleCount; i++)
            {
                var diagToggle = new ToggleMenuFlyoutItem();
                diagToggle.Text = diagnostics[i].Text;
                // DiagToggle_Click is shared by all fifteen toggles and can tell them apart only
                // by this Tag, so every Key in the table must be distinct.
                diagToggle.Tag = diagnostics[i].Key;
                diagToggle.IsChecked = diagnostics[i].On;
                diagToggle.Click += DiagToggle_Click;
                ContextMenu.Items.Add(diagToggle);
            }
        }

        /// <summary>
        /// Builds the setup wizard layer. It is a card holding a three-badge progress row, a step
        /// header, a host for the three step panels, and Back and Next buttons, placed over two
        /// backdrops. The backdrops are added first so the card draws over them, and the still
        /// image lies under the looping video.
        /// </summary>
        private void BuildMenuOverlay()
        {
            MenuOverlay = new Grid();
            MenuOverlay.Tapped += MenuOverlay_Tapped;
            // Hidden until ShowMenuOverlay; the background lets a tap anywhere outside the card close it.
            MenuOverlay.Visibility = Visibility.Collapsed;
            // A transparent brush, unlike no brush at all, makes the empty area of the grid
            // hit-testable, so MenuOverlay_Tapped receives taps that land outside the card.
            MenuOverlay.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);

            MenuBackgroundStill = new Image();
            MenuBackgroundLoop = new MediaPlayerElement();
            // Both backdrops show once their file has loaded.
            MenuBackgroundStill.Visibility = Visibility.Collapsed;
            MenuBackgroundLoop.Visibility = Visibility.Collapsed;

            StepBadgeText1 = new TextBlock();
            StepBadgeText1.Text = "1";
            StepBadge1 = new Border { Child = StepBadgeText1 };
            StepLabel1 = new TextBlock();
            // StepTitles must hold at least three entries, because each label takes its title by
            // index 0, 1 or 2.
            StepLabel1.Text = StepTitles[0];
            StepBadgeText2 = new TextBlock();
            StepBadgeText2.Text = "2";
            StepBadge2 = new Border { Child = StepBadgeText2 };
            StepLabel2 = new TextBlock();
            StepLabel2.Text = StepTitles[1];
            StepBadgeText3 = new TextBlock();
            StepBadgeText3.Text = "3";
            StepBadge3 = new Border { Child = StepBadgeText3 };
            StepLabel3 = new TextBlock();
            StepLabel3.Text = StepTitles[2];

            MenuTitleText = new TextBlock();
            StepIcon = new FontIcon();
            StepTitleText = new TextBlock();
            StepSubtitleText = new TextBlock();
            StepCountText = new TextBlock();

            // Step 1: video device.
            VideoStatusText = new TextBlock();
            TestPreviewImage = new Image();
            TestPreviewFrame = new Border { Child = TestPreviewImage };
            // ApplyMenuPreview shows the preview once a frame has arrived.
            TestPreviewFrame.Visibility = Visibility.Collapsed;
            MenuVideoCombo = new ComboBox();
            // Called with only a header, so the device combo starts with no items and no
            // selection.
            Describe(MenuVideoCombo, "Capture device");
            MenuVideoCombo.SelectionChanged += MenuVideoCombo_SelectionChanged;
            TestVideoButton = new Button();
            TestVideoButton.Content = "Test";
            TestVideoButton.Click += TestVideoButton_Click;
            // Column places children top to bottom in argument order: status line, then preview,
            // then device list, then Test button.
            Step1Panel = Column(VideoStatusText, TestPreviewFrame, MenuVideoCombo, TestVideoButton);

            // Step 2: audio devices.
            AudioOutputStatusText = new TextBlock();
            MenuAudioOutputCombo = new ComboBox();
            Describe(MenuAudioOutputCombo, "Audio output");
            MenuAudioOutputCombo.SelectionChanged += MenuAudioOutputCombo_SelectionChanged;
            TestAudioOutputButton = new Button();
            TestAudioOutputButton.Content = "Test";
            TestAudioOutputButton.Click += TestAudioOutputButton_Click;
            AudioInputStatusText = new TextBlock();
            MenuAudioInputCombo = new ComboBox();
            Describe(MenuAudioInputCombo, "Audio input");
            MenuAudioInputCombo.SelectionChanged += MenuAudioInputCombo_SelectionChanged;
            TestAudioInputButton = new Button();
            TestAudioInputButton.Content = "Test";
            TestAudioInputButton.Click += TestAudioInputButton_Click;
            Step2Panel = Column(
                AudioOutputStatusText, MenuAudioOutputCombo, TestAudioOutputButton,
                AudioInputStatusText, MenuAudioInputCombo, TestAudioInputButton);

            // Step 3: startup options.
            WizardSkipStartupIntroCheck = new CheckBox();
            WizardSkipStartupIntroCheck.Content = "Skip startup intro";
            // Checked and Unchecked both go to one handler, so it must read IsChecked to learn the
            // new state. SkipStartupIntroCheck in the settings overlay is wired to this same
            // handler.
            WizardSkipStartupIntroCheck.Checked += SkipStartupIntroCheck_Changed;
            WizardSkipStartupIntroCheck.Unchecked += SkipStartupIntroCheck_Changed;
            WizardHideMenuOnAutoStartCheck = new CheckBox();
            WizardHideMenuOnAutoStartCheck.Content = "Hide menu on auto start";
            WizardHideMenuOnAutoStartCheck.Checked += HideMenuOnAutoStartCheck_Changed;
            WizardHideMenuOnAutoStartCheck.Unchecked += HideMenuOnAutoStartCheck_Changed;
            WizardDiscordPresenceCheck = new CheckBox();
            WizardDiscordPresenceCheck.Content = "Discord Rich Presence";
            WizardDiscordPresenceCheck.Checked += DiscordPresenceCheck_Changed;
            WizardDiscordPresenceCheck.Unchecked += DiscordPresenceCheck_Changed;
            Step3Panel = Column(WizardSkipStartupIntroCheck, WizardHideMenuOnAutoStartCheck, WizardDiscordPresenceCheck);

            // The three panels are added to one cell and overlap. None of them has its Visibility
            // set here, so all three are visible until their Visibility is changed.
            StepHost = new Grid();
            StepHost.Children.Add(Step1Panel);
            StepHost.Children.Add(Step2Panel);
            StepHost.Children.Add(Step3Panel);

            BackButton = new Button();
            BackButton.Content = "BACK";
            BackButton.Click += BackButton_Click;
            NextButton = new Button();
            NextButton.Click += NextButton_Click;

            MenuCardTransform = new TranslateTransform();
            MenuCard = new Border
            {
                RenderTransform = MenuCardTransform,
                Child = Column(
                    MenuTitleText,
                    Row(StepBadge1, StepLabel1, StepBadge2, StepLabel2, StepBadge3, StepLabel3),
                    StepIcon,
                    StepTitleText,
                    StepSubtitleText,
                    StepCountText,
                    StepHost,
                    Row(BackButton, NextButton))
            };
            MenuCard.Tapped += MenuCard_Tapped;
            // The card is centred with a background of its own, so taps on it stay on it.
            MenuCard.HorizontalAlignment = HorizontalAlignment.Center;
            MenuCard.VerticalAlignment = VerticalAlignment.Center;
            MenuCard.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x1E, 0x1E, 0x28));
            // Showing the menu fades the card in as it slides up into place.
            var menuFade = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(240) };
            Storyboard.SetTarget(menuFade, MenuCard);
            Storyboard.SetTargetProperty(menuFade, "Opacity");
            // Both animations set From, so every run of MenuShowStoryboard restarts the card at
            // opacity 0 and 80 units below its centred place, whatever state the last run left.
            // Both end together after 240 ms.
            var menuSlide = new DoubleAnimation { From = 80, To = 0, Duration = TimeSpan.FromMilliseconds(240) };
            Storyboard.SetTarget(menuSlide, MenuCardTransform);
            Storyboard.SetTargetProperty(menuSlide, "Y");
            MenuShowStoryboard.Children.Add(menuFade);
            MenuShowStoryboard.Children.Add(menuSlide);

            // Added in this order so the card draws over both backdrops and the loop draws over
            // the still image.
            MenuOverlay.Children.Add(MenuBackgroundStill);
            MenuOverlay.Children.Add(MenuBackgroundLoop);
            MenuOverlay.Children.Add(MenuCard);
        }

        /// <summary>
        /// Builds the settings layer: a backdrop video behind a card. The card's grid holds the
        /// matrix canvas under a column of title, update notice, tab buttons, scrolling content and
        /// Done button. The tab builders run before SettingsScroll is created, because its column
        /// reads VideoTabPanel, QualityTabPanel and AudioTabPanel, which would still be null if the
        /// calls came later.
        /// </summary>
        private void BuildSettingsOverlay()
        {
            SettingsOverlay = new Grid();
            SettingsOverlay.Tapped += SettingsOverlay_Tapped;
            // Hidden until ShowSettingsOverlay; the background lets a tap outside the card close it.
            SettingsOverlay.Visibility = Visibility.Collapsed;
            SettingsOverlay.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);

            SettingsBackdropLoop = new MediaPlayerElement();
            SettingsBackdropLoop.Visibility = Visibility.Collapsed;

            SettingsMatrixLayer = new Canvas();
            SettingsMatrixLayer.SizeChanged += SettingsMatrixLayer_SizeChanged;

            SettingsTitleText = new TextBlock();
            UpdatedNoticeText = new TextBlock();
            UpdatedNoticePanel = new Border { Child = UpdatedNoticeText };
            // A collapsed element takes no room in the column, so while the notice is hidden the
            // tab row sits directly under the title.
            UpdatedNoticePanel.Visibility = Visibility.Collapsed;

            VideoTabButton = new Button();
            VideoTabButton.Content = "Video";
            VideoTabButton.Click += VideoTabButton_Click;
            QualityTabButton = new Button();
            QualityTabButton.Content = "Quality";
            QualityTabButton.Click += QualityTabButton_Click;
            AudioTabButton = new Button();
            AudioTabButton.Content = "Audio";
            AudioTabButton.Click += AudioTabButton_Click;

            // These three calls must stay ahead of SettingsScroll below, which places the panels
            // they create.
            BuildVideoTab();
            BuildQualityTab();
            BuildAudioTab();

            // Second set of start-up check boxes, bound to the same handlers as the wizard's
            // copies in BuildMenuOverlay.
            SkipStartupIntroCheck = new CheckBox();
            SkipStartupIntroCheck.Content = "Skip startup intro";
            SkipStartupIntroCheck.Checked += SkipStartupIntroCheck_Changed;
            SkipStartupIntroCheck.Unchecked += SkipStartupIntroCheck_Changed;
            HideMenuOnAutoStartCheck = new CheckBox();
            HideMenuOnAutoStartCheck.Content = "Hide menu on auto start";
            HideMenuOnAutoStartCheck.Checked += HideMenuOnAutoStartCheck_Changed;
            HideMenuOnAutoStartCheck.Unchecked += HideMenuOnAutoStartCheck_Changed;
            DiscordPresenceCheck = new CheckBox();
            DiscordPresenceCheck.Content = "Discord Rich Presence";
            DiscordPresenceCheck.Checked += DiscordPresenceCheck_Changed;
            DiscordPresenceCheck.Unchecked += DiscordPresenceCheck_Changed;

            SettingsDoneButton = new Button();
            SettingsDoneButton.Content = "Done";
            SettingsDoneButton.Click += SettingsDoneButton_Click;

            // The three tab panels are stacked in one column above the check boxes. None is
            // collapsed here, so all three show until their Visibility is changed.
            SettingsScroll = new ScrollViewer
            {
                Content = Column(
                    VideoTabPanel,
                    QualityTabPanel,
                    AudioTabPanel,
                    SkipStartupIntroCheck,
                    HideMenuOnAutoStartCheck,
                    DiscordPresenceCheck)
            };

            var cardContent = new Grid();
            // Added first, so the canvas draws behind the column in the same cell and spans the
            // card's content area.
            cardContent.Children.Add(SettingsMatrixLayer);
            cardContent.Children.Add(Column(
                SettingsTitleText,
                UpdatedNoticePanel,
                Row(VideoTabButton, QualityTabButton, AudioTabButton),
                SettingsScroll,
                SettingsDoneButton));

            SettingsCard = new Border { Child = cardContent };
            SettingsCard.Tapped += SettingsCard_Tapped;
            // A 400-wide card with a 16 margin at the right edge: PositionVideoWindow keeps the
            // video left of its width plus that margin.
            SettingsCard.Width = 400;
            SettingsCard.Margin = new Thickness(16);
            SettingsCard.HorizontalAlignment = HorizontalAlignment.Right;
            SettingsCard.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x1E, 0x1E, 0x28));

            SettingsOverlay.Children.Add(SettingsBackdropLoop);
            SettingsOverlay.Children.Add(SettingsCard);
        }

        /// <summary>
        /// Builds the Video tab. It holds a preset name box, a preset list with Save and Delete
        /// buttons, the basic picture sliders and combos, nine grade rows that each pair a slider
        /// with a reset button, and a Reset all button. Every slider gets its header and range
        /// through Describe before its ValueChanged handler is attached.
        /// </summary>
        private void BuildVideoTab()
        {
            PresetNameBox = new TextBox();
            PresetCombo = new ComboBox();
            // The preset list starts empty, because this Describe call passes no item tags.
            Describe(PresetCombo, "preset");
            PresetCombo.SelectionChanged += PresetCombo_SelectionChanged;
            PresetStatusText = new TextBlock();

            var presetSaveButton = new Button();
            presetSaveButton.Content = "Save";
            presetSaveButton.Click += PresetSaveButton_Click;
            var presetDeleteButton = new Button();
            presetDeleteButton.Content = "Delete";
            presetDeleteButton.Click += PresetDeleteButton_Click;

            SaturationSlider = new Slider();
            // Saturation spans 0 to 200 and contrast spans -100 to 100. Sliders given no range,
            // such as vibrance, blur and darken, use Describe's default of 0 to 100.
            Describe(SaturationSlider, "saturation", 0, 200);
            SaturationSlider.ValueChanged += SaturationSlider_ValueChanged;
            VibranceSlider = new Slider();
            Describe(VibranceSlider, "vibrance");
            VibranceSlider.ValueChanged += VibranceSlider_ValueChanged;
            ContrastSlider = new Slider();
            Describe(ContrastSlider, "contrast", -100, 100);
            ContrastSlider.ValueChanged += ContrastSlider_ValueChanged;
            ColorRangeCombo = new ComboBox();
            // Each item's Tag equals its text, so a handler can read the stored value, such as
            // "Bt709", from the selected item's Tag.
            Describe(ColorRangeCombo, "color range", "Auto", "Full", "Limited");
            ColorRangeCombo.SelectionChanged += ColorRangeCombo_SelectionChanged;
            ColorMatrixCombo = new ComboBox();
            Describe(ColorMatrixCombo, "color matrix", "Auto", "Bt601", "Bt709");
            ColorMatrixCombo.SelectionChanged += ColorMatrixCombo_SelectionChanged;
            BlurSpreadSlider = new Slider();
            Describe(BlurSpreadSlider, "background blur");
            BlurSpreadSlider.ValueChanged += BlurSpreadSlider_ValueChanged;
            DarkenSlider = new Slider();
            Describe(DarkenSlider, "background darken");
            DarkenSlider.ValueChanged += DarkenSlider_ValueChanged;

            GradeShadowsSlider = new Slider();
            Describe(GradeShadowsSlider, "shadows", -100, 100);
            // Name must be set before GradeRow runs, because GradeRow copies slider.Name into the
            // reset button's Tag at that moment. GradeReset_Click has only that string to find the
            // slider by. Using nameof keeps the string equal to the field name if the field is
            // renamed.
            GradeShadowsSlider.Name = nameof(GradeShadowsSlider);
            GradeShadowsSlider.ValueChanged += GradeShadowsSlider_ValueChanged;
            GradeMidtonesSlider = new Slider();
            Describe(GradeMidtonesSlider, "mids", -100, 100);
            GradeMidtonesSlider.Name = nameof(GradeMidtonesSlider);
            GradeMidtonesSlider.ValueChanged += GradeMidtonesSlider_ValueChanged;
            GradeHighlightsSlider = new Slider();
            Describe(GradeHighlightsSlider, "highs", -100, 100);
            GradeHighlightsSlider.Name = nameof(GradeHighlightsSlider);
            GradeHighlightsSlider.ValueChanged += GradeHighlightsSlider_ValueChanged;
            GradeTemperatureSlider = new Slider();
            Describe(GradeTemperatureSlider, "temp", -100, 100);
            GradeTemperatureSlider.Name = nameof(GradeTemperatureSlider);
            GradeTemperatureSlider.ValueChanged += GradeTemperatureSlider_ValueChanged;
            GradeTintSlider = new Slider();
            Describe(GradeTintSlider, "tint", -100, 100);
            GradeTintSlider.Name = nameof(GradeTintSlider);
            GradeTintSlider.ValueChanged += GradeTintSlider_ValueChanged;
            GradeSaturationSlider = new Slider();
            Describe(GradeSaturationSlider, "sat", -100, 100);
            GradeSaturationSlider.Name = nameof(GradeSaturationSlider);
            GradeSaturationSlider.ValueChanged += GradeSaturationSlider_ValueChanged;
            GradeRedSlider = new Slider();
            Describe(GradeRedSlider, "red", -100, 100);
            GradeRedSlider.Name = nameof(GradeRedSlider);
            GradeRedSlider.ValueChanged += GradeRedSlider_ValueChanged;
            GradeGreenSlider = new Slider();
            Describe(GradeGreenSlider, "green", -100, 100);
            GradeGreenSlider.Name = nameof(GradeGreenSlider);
            GradeGreenSlider.ValueChanged += GradeGreenSlider_ValueChanged;
            GradeBlueSlider = new Slider();
            Describe(GradeBlueSlider, "blue", -100, 100);
            GradeBlueSlider.Name = nameof(GradeBlueSlider);
            GradeBlueSlider.ValueChanged += GradeBlueSlider_ValueChanged;

            var gradeResetAllButton = new Button();
            gradeResetAllButton.Content = "Reset all";
            // Unlike the per-row reset buttons, this button has a handler of its own and carries
            // no Tag.
            gradeResetAllButton.Click += GradeResetAll_Click;

            // Every GradeRow call happens here, after all nine Name assignments above, so each
            // reset button gets its slider's name.
            VideoTabPanel = Column(
                PresetNameBox,
                PresetCombo,
                PresetStatusText,
                Row(presetSaveButton, presetDeleteButton),
                SaturationSlider,
                VibranceSlider,
                ContrastSlider,
                ColorRangeCombo,
                ColorMatrixCombo,
                BlurSpreadSlider,
                DarkenSlider,
                GradeRow(GradeShadowsSlider),
                GradeRow(GradeMidtonesSlider),
                GradeRow(GradeHighlightsSlider),
                GradeRow(GradeTemperatureSlider),
                GradeRow(GradeTintSlider),
                GradeRow(GradeSaturationSlider),
                GradeRow(GradeRedSlider),
                GradeRow(GradeGreenSlider),
                GradeRow(GradeBlueSlider),
                gradeResetAllButton);
        }

        /// <summary>
        /// Builds the Quality tab as a single column: sharpening, the anti-aliasing choice, a
        /// status line, SMAA strength and noise reduction.
        /// </summary>
        private void BuildQualityTab()
        {
            SharpenSlider = new Slider();
            Describe(SharpenSlider, "sharpen");
            SharpenSlider.ValueChanged += SharpenSlider_ValueChanged;
            AntiAliasingCombo = new ComboBox();
            // Adds three items tagged Off, Edge and SMAA. No selection is set here, so the combo
            // shows nothing selected until one is picked.
            Describe(AntiAliasingCombo, "anti-aliasing", "Off", "Edge", "SMAA");
            AntiAliasingCombo.SelectionChanged += AntiAliasingCombo_SelectionChanged;
            AntiAliasingStatusText = new TextBlock();
            SmaaStrengthSlider = new Slider();
            // A new Slider's value is 0, below this minimum of 50, so setting Minimum raises the
            // value to 50. The ValueChanged handler is attached only afterward, so that change
            // reaches no handler.
            Describe(SmaaStrengthSlider, "SMAA strength", 50, 300);
            SmaaStrengthSlider.ValueChanged += SmaaStrengthSlider_ValueChanged;
            NoiseReductionSlider = new Slider();
            Describe(NoiseReductionSlider, "noise reduction");
            NoiseReductionSlider.ValueChanged += NoiseReductionSlider_ValueChanged;

            QualityTabPanel = Column(
                SharpenSlider,
                AntiAliasingCombo,
                AntiAliasingStatusText,
                SmaaStrengthSlider,
                NoiseReductionSlider);
        }

        /// <summary>
        /// Builds the Audio tab, which holds only the volume slider with Describe's default range
        /// of 0 to 100.
        /// </summary>
        private void BuildAudioTab()
        {
            VolumeSlider = new Slider();
            Describe(VolumeSlider, "volume");
            VolumeSlider.ValueChanged += VolumeSlider_ValueChanged;

            AudioTabPanel = Column(VolumeSlider);
        }

        /// <summary>
        /// Builds the update banner as one horizontal row: icon, message text, three dots, Download
        /// and Later. The two buttons each have their own handler. The icon's glyph is fixed here,
        /// while the message text starts empty.
        /// </summary>
        private void BuildUpdateBanner()
        {
            UpdateBannerIcon = new FontIcon();
            UpdateBannerIcon.Glyph = "\uE896";
            UpdateBannerText = new TextBlock();
            UpdateBannerDots = new StackPanel { Orientation = Orientation.Horizontal };
            // Three dots, each moved by the TranslateTransform StartCheckingDots animates.
            for (int i = 0; i < 3; i++)
            {
                // Each dot gets its own TranslateTransform instance, so animating one dot does not
                // move the others. Render transforms do not affect layout, so the moving dots
                // never shift the buttons beside them.
                UpdateBannerDots.Children.Add(new TextBlock { Text = ".", RenderTransform = new TranslateTransform() });
            }
            UpdateDownloadButton = new Button();
            UpdateDownloadButton.Content = "Download";
            UpdateDownloadButton.Click += UpdateDownloadButton_Click;
            UpdateLaterButton = new Button();
            UpdateLaterButton.Content = "Later";
            UpdateLaterButton.Click += UpdateLaterButton_Click;

            UpdateBanner = new Border
            {
                Child = Row(UpdateBannerIcon, UpdateBannerText, UpdateBannerDots, UpdateDownloadButton, UpdateLaterButton)
            };
            // Hidden until FadeBanner shows it, at the top centre where DrawNotice places the notice.
            UpdateBanner.Visibility = Visibility.Collapsed;
            UpdateBanner.HorizontalAlignment = HorizontalAlignment.Center;
            UpdateBanner.VerticalAlignment = VerticalAlignment.Top;
        }

        /// <summary>
        /// Pairs a grade slider with its reset button. The button holds no reference to the slider.
        /// Every reset button uses GradeReset_Click, and its link to its slider is its Tag, which
        /// holds the slider's field name.
        /// </summary>
        private Grid GradeRow(Slider slider)
        {
            var resetButton = new Button();
            resetButton.Content = "Reset";
            resetButton.Tag = slider.Name;
            resetButton.Click += GradeReset_Click;

            var row = new Grid();
            // Column 0 takes the remaining width and column 1 sizes to the button. The slider,
            // left in the default column 0, stretches, and the reset button stays at the row's
            // right edge.
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(resetButton, 1);
            row.Children.Add(slider);
            row.Children.Add(resetButton);
            return row;
        }

        /// <summary>
        /// Gives a slider its header and range. Called before ValueChanged is hooked, so a range that
        /// moves the value fires no handler.
        /// </summary>
        private static void Describe(Slider slider, string header, double minimum = 0, double maximum = 100)
        {
            slider.Header = header;
            slider.Minimum = minimum;
            slider.Maximum = maximum;
        }

        /// <summary>
        /// Gives a combo its header and one item per stored value, each item's Tag the value.
        /// </summary>
        private static void Describe(ComboBox combo, string header, params string[] tags)
        {
            combo.Header = header;
            // With no tags the loop adds nothing, so a new combo stays empty.
            foreach (string tag in tags)
            {
                combo.Items.Add(new ComboBoxItem { Content = tag, Tag = tag });
            }
        }

        /// <summary>
        /// Lays the children out left to right in argument order. A UIElement can have only one
        /// parent, so an element already placed in another panel cannot be passed again.
        /// </summary>
        private static StackPanel Row(params UIElement[] children)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var child in children)
            {
                row.Children.Add(child);
            }

            return row;
        }

        /// <summary>
        /// Same as Row, but top to bottom, so the order of the arguments is the on-screen order
        /// from the top.
        /// </summary>
        private static StackPanel Column(params UIElement[] children)
        {
            var column = new StackPanel();
            foreach (var child in children)
            {
                column.Children.Add(child);
            }

            return column;
        }
    }
}
