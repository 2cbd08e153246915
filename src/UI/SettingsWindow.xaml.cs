/*
 * Shows the app's settings in one reusable window, so that at most one instance is open at a time.
 * The controls are filled from App.Settings. Each change handler writes a value back and calls
 * SaveAndApply, which saves the settings, reapplies them through the App and refreshes the enabled
 * states that depend on them. To record a hotkey, the user clicks a shortcut button: global
 * hotkeys are suspended, and the window's preview key events build a combination string that is
 * committed to the matching setting. Handlers for the static change events of ClipboardHistory,
 * UpdateService and Addons are attached in the constructor and removed when the window closes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Glimp.Native;
using Glimp.Services;
using Microsoft.Win32;
using Key = System.Windows.Input.Key;

namespace Glimp.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The open window, or null. The Closed handler clears it, so after closing, ShowSingle builds
    /// a new window.
    /// </summary>
    static SettingsWindow? _instance;
    /// <summary>
    /// The hotkey button that is capturing keystrokes, or null. While it is set, the preview key
    /// handlers swallow input and Commit writes to the setting behind this button.
    /// </summary>
    Button? _recording;

    /// <summary>
    /// A second call does not open another window: it restores the existing one from minimized and
    /// brings it forward.
    /// </summary>
    public static void ShowSingle()
    {
        if (_instance is not null)
        {
            if (_instance.WindowState == WindowState.Minimized) _instance.WindowState = WindowState.Normal;
            WindowHelper.ForceActivate(_instance);
            return;
        }

        _instance = new SettingsWindow();
        _instance.Show();
        WindowHelper.ForceActivate(_instance);
    }

    /// <summary>
    /// The constructor is private, so ShowSingle is the only way to create the window.
    /// </summary>
    SettingsWindow()
    {
        InitializeComponent();
        NavVersion.Text = "Version " + App.Version;
        AboutVersion.Text = "Version " + App.Version;

        SourceInitialized += (_, _) => WindowHelper.UseDarkTitleBar(this);
        // Losing focus ends any recording in progress, which restores the button labels and calls
        // ApplySettings again after Hotkey_Click's SuspendHotkeys.
        Deactivated += (_, _) => StopRecording();
        // Window-level preview (tunnelling) events see key presses before the focused button does,
        // so a key such as Space or Enter is captured as a shortcut instead of clicking the
        // button.
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewKeyUp += OnPreviewKeyUp;
        // These are static events that outlive the window, so each handler is removed again in
        // Closed.
        ClipboardHistory.Changed += UpdateClipCount;
        UpdateService.Changed += UpdateUpdateCard;
        Addons.Changed += OnAddonsChanged;
        Closed += (_, _) =>
        {
            Addons.Changed -= OnAddonsChanged;
            StopRecording();
            ClipboardHistory.Changed -= UpdateClipCount;
            UpdateService.Changed -= UpdateUpdateCard;
            // Only clear the singleton if it still points at this window, never at a newer one.
            if (ReferenceEquals(_instance, this)) _instance = null;
        };

        // Values are loaded before the first page is selected, so every control already holds the
        // saved state.
        LoadValues();
        NavGeneral.IsChecked = true;
    }

    /// <summary>
    /// Called from the constructor and after ReloadSettings. Setting IsChecked in code does not
    /// raise Click, so loading never triggers the save handlers.
    /// </summary>
    void LoadValues()
    {
        var s = App.Settings;

        // The startup state comes from StartupManager, not from App.Settings.
        StartupToggle.IsChecked = StartupManager.IsEnabled;
        CopyToggle.IsChecked = s.CopyToClipboard;
        EditorToggle.IsChecked = s.OpenEditorAfterCapture;
        PreviewToggle.IsChecked = s.ShowQuickAccess;
        SelectSegment(PreviewTimePanel, s.QuickAccessSeconds);

        SaveToggle.IsChecked = s.SaveToDisk;
        FolderText.Text = s.SaveFolder;
        FolderText.ToolTip = s.SaveFolder;

        LoadHotkeyTexts();

        BeautifyToggle.IsChecked = s.Beautify.ApplyToEveryCapture;
        HistoryToggle.IsChecked = s.HistoryEnabled;
        PointerToggle.IsChecked = s.RecordShowPointer;
        SelectTag(RecordFormatPanel, s.RecordFormat);
        SelectSegment(RecordFpsPanel, s.RecordFps);
        SelectSegment(GifFpsPanel, s.GifFps);
        SelectSegment(SelfTimerPanel, s.SelfTimerSeconds);

        // Whether the clipboard history is on is an add-on state held by Addons, not a settings
        // field.
        ClipEnabledToggle.IsChecked = Addons.IsOn(Addons.Clipboard);
        BuildAddonCards();
        ClipPersistToggle.IsChecked = s.ClipboardHistoryPersist;
        SelectSegment(ClipSizePanel, s.ClipboardHistorySize);
        UpdateClipCount();
        UpdateToggle.IsChecked = s.CheckForUpdates;
        UpdateUpdateCard();

        // Runs last, so the enabled states match the values just loaded.
        UpdateDependentStates();
    }

    void LoadHotkeyTexts()
    {
        var s = App.Settings;
        HotkeyArea.Content = Display(s.HotkeyCaptureArea);
        HotkeyFull.Content = Display(s.HotkeyCaptureFullscreen);
        HotkeyText.Content = Display(s.HotkeyCaptureText);
        HotkeyClipboard.Content = Display(s.HotkeyClipboardHistory);
        HotkeyRecord.Content = Display(s.HotkeyRecord);
        HotkeyScroll.Content = Display(s.HotkeyScrollingCapture);
        HotkeyHistory.Content = Display(s.HotkeyHistory);
        HotkeyColor.Content = Display(s.HotkeyColorPicker);
        HotkeyRuler.Content = Display(s.HotkeyRuler);
        HotkeyQr.Content = Display(s.HotkeyReadQr);
        HotkeyRepeat.Content = Display(s.HotkeyRepeatArea);
        HotkeyTimer.Content = Display(s.HotkeyTimedCapture);
    }

    /// <summary>
    /// For example, "Ctrl+Shift+A" becomes "Ctrl + Shift + A"; an empty or whitespace value shows
    /// "Not set".
    /// </summary>
    static string Display(string hotkey) =>
        string.IsNullOrWhiteSpace(hotkey) ? "Not set" : hotkey.Replace("+", " + ");

    /// <summary>
    /// Checks the radio button whose Tag text equals the number: value 5 checks the button tagged
    /// "5". If no tag matches, every button is left unchecked.
    /// </summary>
    static void SelectSegment(Panel panel, int value)
    {
        foreach (var child in panel.Children.OfType<RadioButton>())
            child.IsChecked = (child.Tag as string) == value.ToString();
    }

    /// <summary>
    /// Same as SelectSegment, but compares the Tag with a string value.
    /// </summary>
    static void SelectTag(Panel panel, string value)
    {
        foreach (var child in panel.Children.OfType<RadioButton>())
            child.IsChecked = (child.Tag as string) == value;
    }

    /// <summary>
    /// The quick preview time can only be edited when the preview is on and the editor is off.
    /// Opening the editor after capture also disables the preview switch itself. Each add-on's
    /// shortcut button is enabled only while that add-on is on.
    /// </summary>
    void UpdateDependentStates()
    {
        var quickPreview = PreviewToggle.IsChecked == true && EditorToggle.IsChecked != true;
        PreviewTimePanel.IsEnabled = quickPreview;
        PreviewToggle.IsEnabled = EditorToggle.IsChecked != true;

        var clipboardOn = Addons.IsOn(Addons.Clipboard);
        ClipEnabledToggle.IsChecked = clipboardOn;
        ClipSizePanel.IsEnabled = clipboardOn;
        ClipPersistToggle.IsEnabled = clipboardOn;
        HotkeyClipboard.IsEnabled = clipboardOn;
        HotkeyText.IsEnabled = Addons.IsOn(Addons.TextFromScreen);
        HotkeyColor.IsEnabled = Addons.IsOn(Addons.ColorPicker);
        HotkeyRuler.IsEnabled = Addons.IsOn(Addons.Ruler);
        HotkeyQr.IsEnabled = Addons.IsOn(Addons.QrCode);
    }

    /// <summary>
    /// Uses singular wording for exactly one item; Clear is disabled when the history is empty.
    /// </summary>
    void UpdateClipCount()
    {
        var count = ClipboardHistory.Items.Count;
        ClipCountText.Text = count == 1 ? "1 item stored" : $"{count} items stored";
        ClearClipButton.IsEnabled = count > 0;
    }

    /// <summary>
    /// Saves first, then reapplies. ApplySettings returns a list of problems, shown one per line;
    /// an empty list hides the warning box.
    /// </summary>
    void SaveAndApply()
    {
        App.Settings.Save();
        var problems = ((App)Application.Current).ApplySettings();
        ShortcutWarning.Text = string.Join(Environment.NewLine, problems);
        ShortcutWarningBox.Visibility = problems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateDependentStates();
    }

    /// <summary>
    /// Each page is visible only while its nav button is checked. Switching pages cancels a
    /// recording so no hidden button stays in capture mode.
    /// </summary>
    void Nav_Checked(object sender, RoutedEventArgs e)
    {
        StopRecording();
        PageGeneral.Visibility = NavGeneral.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageCapture.Visibility = NavCapture.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageShortcuts.Visibility = NavShortcuts.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageAddons.Visibility = NavAddons.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageClipboard.Visibility = NavClipboard.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageAbout.Visibility = NavAbout.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Goes straight to StartupManager and does not pass through SaveAndApply.
    /// </summary>
    void StartupToggle_Click(object sender, RoutedEventArgs e) =>
        StartupManager.SetEnabled(StartupToggle.IsChecked == true);

    void CopyToggle_Click(object sender, RoutedEventArgs e)
    {
        App.Settings.CopyToClipboard = CopyToggle.IsChecked == true;
        SaveAndApply();
    }

    void EditorToggle_Click(object sender, RoutedEventArgs e)
    {
        App.Settings.OpenEditorAfterCapture = EditorToggle.IsChecked == true;
        SaveAndApply();
    }

    void PreviewToggle_Click(object sender, RoutedEventArgs e)
    {
        App.Settings.ShowQuickAccess = PreviewToggle.IsChecked == true;
        SaveAndApply();
    }

    /// <summary>
    /// A tag that is not a number is ignored, leaving the setting unchanged.
    /// </summary>
    void PreviewTime_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string v } && int.TryParse(v, out var seconds))
        {
            App.Settings.QuickAccessSeconds = seconds;
            SaveAndApply();
        }
    }

    void SaveToggle_Click(object sender, RoutedEventArgs e)
    {
        App.Settings.SaveToDisk = SaveToggle.IsChecked == true;
        SaveAndApply();
    }

    /// <summary>
    /// If the dialog is cancelled, the method returns before anything is changed or saved.
    /// </summary>
    void ChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose where Glimp saves screenshots",
            InitialDirectory = App.Settings.SaveFolder
        };

        if (dialog.ShowDialog(this) != true) return;

        App.Settings.SaveFolder = dialog.FolderName;
        FolderText.Text = dialog.FolderName;
        FolderText.ToolTip = dialog.FolderName;
        SaveAndApply();
    }

    void OpenFolder_Click(object sender, RoutedEventArgs e) => TrayIcon.OpenScreenshotsFolder();

    void BeautifyToggle_Click(object sender, RoutedEventArgs e)
    {
        App.Settings.Beautify.ApplyToEveryCapture = BeautifyToggle.IsChecked == true;
        SaveAndApply();
    }

    void HistoryToggle_Click(object sender, RoutedEventArgs e)
    {
        App.Settings.HistoryEnabled = HistoryToggle.IsChecked == true;
        SaveAndApply();
    }

    void PointerToggle_Click(object sender, RoutedEventArgs e)
    {
        App.Settings.RecordShowPointer = PointerToggle.IsChecked == true;
        SaveAndApply();
    }

    void RecordFormat_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string tag })
        {
            App.Settings.RecordFormat = tag;
            SaveAndApply();
        }
    }

    void RecordFps_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string v } && int.TryParse(v, out var fps))
        {
            App.Settings.RecordFps = fps;
            SaveAndApply();
        }
    }

    void GifFps_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string v } && int.TryParse(v, out var fps))
        {
            App.Settings.GifFps = fps;
            SaveAndApply();
        }
    }

    /// <summary>
    /// Clicking the button that is recording cancels it. Clicking another button first stops the
    /// current recording, restoring its label, then starts on the new one.
    /// </summary>
    void Hotkey_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;

        if (ReferenceEquals(_recording, button))
        {
            StopRecording();
            return;
        }

        StopRecording();
        _recording = button;
        button.Tag = "recording";
        button.Content = "Press a shortcut...";
        ((App)Application.Current).SuspendHotkeys();
    }

    /// <summary>
    /// While a button is recording, every key down is marked handled so no control reacts to it.
    /// When Alt is involved, WPF reports Key.System and puts the real key in SystemKey.
    /// </summary>
    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_recording is null) return;

        e.Handled = true;

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;

        // Escape cancels without saving. Backspace or Delete commits an empty string, which clears
        // the shortcut and shows "Not set".
        if (key == Key.Escape) { StopRecording(); return; }
        if (key == Key.Back || key == Key.Delete) { Commit(string.Empty); return; }

        // Modifiers alone only update the label, such as "Ctrl + Shift + ...", and recording
        // continues.
        if (IsModifierKey(key))
        {
            var text = ModifierText(modifiers);
            _recording!.Content = text.Length > 0 ? text.Replace("+", " + ") + "..." : "Press a shortcut...";
            return;
        }

        // The "and" pattern binds tighter than "or", so this means F1 to F24, PrintScreen or
        // Pause. Only these keys may be used without a modifier.
        var isFunctionKey = key is >= Key.F1 and <= Key.F24 or Key.PrintScreen or Key.Pause;
        if (modifiers == ModifierKeys.None && !isFunctionKey)
        {
            _recording!.Content = "Add Ctrl, Alt, Shift or Win";
            return;
        }

        // Reserved combinations are rejected in the label and recording continues.
        if (IsReserved(modifiers, key))
        {
            _recording!.Content = "Windows needs that one, pick another";
            return;
        }

        // For example, Ctrl+Shift held with the 5 key gives "Ctrl+Shift+5".
        Commit(ModifierText(modifiers) + KeyName(key));
    }

    /// <summary>
    /// PrintScreen is also committed on key up. If key down already committed it, _recording is
    /// null by now and this returns early.
    /// </summary>
    void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (_recording is null) return;

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key != Key.PrintScreen) return;

        e.Handled = true;
        Commit(ModifierText(Keyboard.Modifiers) + KeyName(Key.PrintScreen));
    }

    /// <summary>
    /// Compares the modifiers exactly, so Ctrl+C is refused but Ctrl+Shift+C is allowed.
    /// </summary>
    static bool IsReserved(ModifierKeys modifiers, Key key)
    {
        if (modifiers == ModifierKeys.Windows &&
            key is Key.Tab or Key.D or Key.E or Key.L or Key.R) return true;
        if (modifiers == ModifierKeys.Alt && key is Key.F4 or Key.Escape or Key.Tab or Key.Space) return true;
        if (modifiers == (ModifierKeys.Control | ModifierKeys.Alt) && key == Key.Delete) return true;
        if (modifiers == ModifierKeys.Control && key is Key.A or Key.C or Key.F or Key.N or Key.O or Key.P
            or Key.S or Key.T or Key.V or Key.W or Key.X or Key.Y or Key.Z) return true;
        return false;
    }

    /// <summary>
    /// _recording is cleared before the setting is written, so later key events are ignored. The
    /// button is matched by reference to its setting; an unmatched button changes no setting but
    /// still saves and reapplies.
    /// </summary>
    void Commit(string hotkey)
    {
        var button = _recording;
        if (button is null) return;
        _recording = null;
        button.Tag = null;

        if (ReferenceEquals(button, HotkeyArea)) App.Settings.HotkeyCaptureArea = hotkey;
        else if (ReferenceEquals(button, HotkeyFull)) App.Settings.HotkeyCaptureFullscreen = hotkey;
        else if (ReferenceEquals(button, HotkeyText)) App.Settings.HotkeyCaptureText = hotkey;
        else if (ReferenceEquals(button, HotkeyClipboard)) App.Settings.HotkeyClipboardHistory = hotkey;
        else if (ReferenceEquals(button, HotkeyRecord)) App.Settings.HotkeyRecord = hotkey;
        else if (ReferenceEquals(button, HotkeyScroll)) App.Settings.HotkeyScrollingCapture = hotkey;
        else if (ReferenceEquals(button, HotkeyHistory)) App.Settings.HotkeyHistory = hotkey;
        else if (ReferenceEquals(button, HotkeyColor)) App.Settings.HotkeyColorPicker = hotkey;
        else if (ReferenceEquals(button, HotkeyRuler)) App.Settings.HotkeyRuler = hotkey;
        else if (ReferenceEquals(button, HotkeyQr)) App.Settings.HotkeyReadQr = hotkey;
        else if (ReferenceEquals(button, HotkeyRepeat)) App.Settings.HotkeyRepeatArea = hotkey;
        else if (ReferenceEquals(button, HotkeyTimer)) App.Settings.HotkeyTimedCapture = hotkey;

        // SaveAndApply calls ApplySettings, which follows the SuspendHotkeys done when recording
        // began; the labels are then reloaded from the saved values.
        SaveAndApply();
        LoadHotkeyTexts();
    }

    /// <summary>
    /// Does nothing when no button is recording. Reloading the labels discards the partial text and
    /// the "Press a shortcut..." prompt.
    /// </summary>
    void StopRecording()
    {
        if (_recording is null) return;
        _recording.Tag = null;
        _recording = null;
        LoadHotkeyTexts();
        ((App)Application.Current).ApplySettings();
    }

    static bool IsModifierKey(Key key) =>
        key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;

    /// <summary>
    /// Builds the modifiers in the fixed order Ctrl, Alt, Shift, Win, with a trailing "+". Alt with
    /// Control gives "Ctrl+Alt+"; no modifiers gives an empty string.
    /// </summary>
    static string ModifierText(ModifierKeys modifiers)
    {
        var parts = new System.Collections.Generic.List<string>();
        if ((modifiers & ModifierKeys.Control) != 0) parts.Add("Ctrl");
        if ((modifiers & ModifierKeys.Alt) != 0) parts.Add("Alt");
        if ((modifiers & ModifierKeys.Shift) != 0) parts.Add("Shift");
        if ((modifiers & ModifierKeys.Windows) != 0) parts.Add("Win");
        return parts.Count == 0 ? string.Empty : string.Join("+", parts) + "+";
    }

    /// <summary>
    /// D0 to D9 become bare digits, NumPad3 becomes "NumPad3", and other keys use their enum name,
    /// such as "F5".
    /// </summary>
    static string KeyName(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => "NumPad" + ((int)key - (int)Key.NumPad0),
        Key.PrintScreen => "PrintScreen",
        _ => key.ToString()
    };

    // The add-ons.

    void ClipEnabledToggle_Click(object sender, RoutedEventArgs e)
    {
        // When Addons.Set returns false, the switch is turned back off and the user is told why.
        var on = ClipEnabledToggle.IsChecked == true;
        if (!Addons.Set(Addons.Clipboard, on))
        {
            ClipEnabledToggle.IsChecked = false;
            MessageBox.Show(this, "Four add-ons are on already. Switch one off in Add-ons first.",
                "Glimp", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Queues the rebuild on the window's dispatcher instead of running it inside the event.
    /// </summary>
    void OnAddonsChanged() => Dispatcher.BeginInvoke(new System.Action(() =>
    {
        BuildAddonCards();
        UpdateDependentStates();
    }));

    /// <summary>
    /// Throws away and rebuilds every card. A card is allowed if its add-on is on or the active
    /// count is below MaxActive; once the limit is reached, each switched-off card is dimmed and
    /// its switch disabled.
    /// </summary>
    void BuildAddonCards()
    {
        AddonGrid.Children.Clear();
        var active = Addons.ActiveCount;
        AddonCount.Text = $"{active} of {Addons.MaxActive} on";

        foreach (var addon in Addons.All)
        {
            var on = Addons.IsOn(addon.Id);
            var allowed = on || active < Addons.MaxActive;

            var badge = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(10),
                VerticalAlignment = VerticalAlignment.Top,
                Background = (Brush)FindResource(on ? "AccentStrongBrush" : "HoverBrush")
            };
            badge.Child = new TextBlock
            {
                Text = addon.Glyph, FontFamily = (FontFamily)FindResource("IconFont"),
                FontSize = 18, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };

            var text = new StackPanel { Margin = new Thickness(14, 0, 14, 0) };
            text.Children.Add(new TextBlock { Text = addon.Name, Style = (Style)FindResource("RowTitle"), FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = addon.Description, Style = (Style)FindResource("RowHint") });
            // The shortcut line appears only when the add-on has a hotkey set.
            var shortcut = ShortcutOf(addon.Id);
            if (shortcut.Length > 0)
                text.Children.Add(new TextBlock
                {
                    Text = Display(shortcut), FontSize = 12, Margin = new Thickness(0, 8, 0, 0),
                    Foreground = (Brush)FindResource(on ? "AccentBrush" : "MutedTextBrush")
                });

            var toggle = new CheckBox
            {
                Style = (Style)FindResource("ToggleSwitch"), IsChecked = on,
                IsEnabled = allowed, VerticalAlignment = VerticalAlignment.Top,
                ToolTip = allowed ? null : "Four add-ons are on. Switch one off first."
            };
            AutomationProperties.SetName(toggle, addon.Name);
            var id = addon.Id;
            // If Addons refuses the change, the switch is put back to off.
            toggle.Click += (_, _) =>
            {
                if (!Addons.Set(id, toggle.IsChecked == true)) toggle.IsChecked = false;
            };

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The badge stays in column 0, the default; the text takes the star column so the
            // switch is pushed to the right.
            Grid.SetColumn(text, 1);
            Grid.SetColumn(toggle, 2);
            row.Children.Add(badge);
            row.Children.Add(text);
            row.Children.Add(toggle);

            var card = new Border
            {
                Style = (Style)FindResource("SettingsCard"),
                Margin = new Thickness(0, 0, 12, 12), Padding = new Thickness(18, 16, 18, 16),
                Opacity = allowed ? 1 : 0.6, Child = row
            };
            AddonGrid.Children.Add(card);
        }
    }

    /// <summary>
    /// Maps an add-on id to its hotkey setting. Any other id gives an empty string, so its card
    /// shows no shortcut line.
    /// </summary>
    static string ShortcutOf(string id) => id switch
    {
        Addons.Clipboard => App.Settings.HotkeyClipboardHistory,
        Addons.TextFromScreen => App.Settings.HotkeyCaptureText,
        Addons.ColorPicker => App.Settings.HotkeyColorPicker,
        Addons.Ruler => App.Settings.HotkeyRuler,
        Addons.QrCode => App.Settings.HotkeyReadQr,
        _ => string.Empty
    };

    void SelfTimer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string v } && int.TryParse(v, out var seconds))
        {
            App.Settings.SelfTimerSeconds = seconds;
            SaveAndApply();
        }
    }

    /// <summary>
    /// After saving the new size, ClipboardHistory is asked to apply the limit to the history it
    /// already holds.
    /// </summary>
    void ClipSize_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string v } && int.TryParse(v, out var size))
        {
            App.Settings.ClipboardHistorySize = size;
            SaveAndApply();
            ClipboardHistory.ApplyLimit();
        }
    }

    /// <summary>
    /// The flag is saved before Persist is called.
    /// </summary>
    void ClipPersistToggle_Click(object sender, RoutedEventArgs e)
    {
        App.Settings.ClipboardHistoryPersist = ClipPersistToggle.IsChecked == true;
        SaveAndApply();
        ClipboardHistory.Persist();
    }

    /// <summary>
    /// Clears the history only when the user answers Yes.
    /// </summary>
    void ClearClip_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Remove everything from the clipboard history? Your snippets are kept.", "Glimp",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            ClipboardHistory.Clear();
    }

    /// <summary>
    /// An Idle state shows only the last check time, UpToDate adds the status text before it, and
    /// any other state shows only the status text. The check time is converted to local time, for
    /// example "3 Feb 2025, 14:05".
    /// </summary>
    void UpdateUpdateCard()
    {
        var available = UpdateService.Available;
        UpdateTitle.Text = available is null ? "Updates" : $"Glimp {available.Version} is available";
        var last = UpdateService.LastCheckUtc is { } when
            ? $"Last checked {when.ToLocalTime():d MMM yyyy, HH:mm}."
            : "Not checked yet.";
        UpdateStatus.Text = UpdateService.State switch
        {
            UpdateState.Idle => last,
            UpdateState.UpToDate => $"{UpdateService.StatusText} {last}",
            _ => UpdateService.StatusText
        };
        // When an update is known, the button installs it; otherwise it runs a check. It is
        // disabled while the service is busy.
        UpdateButton.Content = available is null ? "Check now" : "Install and restart";
        UpdateButton.Style = (Style)FindResource(available is null ? "SecondaryButton" : "AccentButton");
        UpdateButton.IsEnabled = !UpdateService.IsBusy;

        // The notes box is shown only when an update is available and has non-blank notes.
        var hasNotes = available is not null && !string.IsNullOrWhiteSpace(available.Notes);
        UpdateNotes.Text = hasNotes ? available!.Notes : string.Empty;
        UpdateNotesBox.Visibility = hasNotes ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// This is an async void event handler, so an exception would otherwise be raised on the
    /// dispatcher; it is logged instead. Available is read at click time to choose between
    /// installing and checking manually.
    /// </summary>
    async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (UpdateService.Available is not null) await UpdateService.InstallAsync();
            else await UpdateService.CheckAsync(manual: true);
        }
        catch (Exception ex) { Log.Error("Update button failed", ex); }
    }

    void UpdateToggle_Click(object sender, RoutedEventArgs e)
    {
        App.Settings.CheckForUpdates = UpdateToggle.IsChecked == true;
        SaveAndApply();
    }

    void OpenLog_Click(object sender, RoutedEventArgs e) => TrayIcon.OpenFile(Log.FilePath);

    void OpenLicense_Click(object sender, RoutedEventArgs e) => LicenseFiles.ShowLicense(this);

    void OpenNotices_Click(object sender, RoutedEventArgs e) => LicenseFiles.ShowThirdPartyNotices(this);

    void OpenDataFolder_Click(object sender, RoutedEventArgs e) => TrayIcon.OpenDataFolder();

    void OpenSettingsFile_Click(object sender, RoutedEventArgs e) => TrayIcon.OpenSettingsFile();

    /// <summary>
    /// After the App reloads its settings, LoadValues refreshes every control from them.
    /// </summary>
    void ReloadSettings_Click(object sender, RoutedEventArgs e)
    {
        ((App)Application.Current).ReloadSettings();
        LoadValues();
    }
}
