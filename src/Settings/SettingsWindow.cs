using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using ObreZa.Core;
using ObreZa.Resources;
using ObreZa.Foundation;
using WinMedia = System.Windows.Media;
using ObreZa.Audio;
using OpenAIKeyStore = ObreZa.Core.KeyStore;
using static ObreZa.Settings.SettingsKit;
using static ObreZa.Foundation.WindowHelpers;

namespace ObreZa.Settings;

/// <summary>The in-app settings window.</summary>
[SupportedOSPlatform("windows7.0")]
public sealed class SettingsWindow : Window
{
    private static SettingsWindow? s_shared;
    private readonly SettingsPanel _panel;

    /// <summary>
    /// Opens the one settings window (or raises it), optionally on a section.
    /// </summary>
    public static void ShowSingle(SettingsSection? section = null)
    {
        // A null section creates the window on the enum's default value. Only an explicit section
        // is selected on an already open window, so raising it without one keeps its current page.
        WindowClosing.ShowSingle(
            current: () => s_shared,
            create: () => s_shared = new SettingsWindow(section.GetValueOrDefault()),
            configure: settings =>
            {
                // Runs for a new window as well, so a requested section is selected twice there,
                // which is harmless.
                if (section is { } s) settings.Select(s);
                settings.Present();
            });
    }

    /// <summary>
    /// Replaces the shared instance without closing any open one. The Closed handler clears the
    /// field only for the window it still holds.
    /// </summary>
    internal static SettingsWindow ForTests(SettingsSection section = SettingsSection.General) =>
        s_shared = new SettingsWindow(section);

    /// <summary>Fires when a shortcut choice changes, so a later recording uses it.</summary>
    internal static event Action? Changed;

    private SettingsWindow(SettingsSection first)
    {
        // The app theme (Theme.xaml) covers the window like every other window;
        // the panel is its content.
        SetResourceReference(StyleProperty, typeof(Window));
        Title = AppInfo.SettingsTitle;
        Width = 900;
        Height = 620;
        MinWidth = 760;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Preferences.Shared is the binding source for the pickers the pages create by setting
        // name.
        DataContext = Preferences.Shared;

        // The sections, in display order.
        var pages = Enum.GetValues<SettingsSection>().Select(section => new SettingsPage(
            section.ToString(), SectionTitle(section), Glyph(section),
            () => Build(section))).ToList();
        _panel = new SettingsPanel(pages, Strings.Common_Close,
            new CoffeeLink(), AppIcons.LogoImage(16).Source, "Voice", AppInfo.Version);
        _panel.CloseRequested += () => WindowClosing.CloseSafely(this);
        Content = _panel;
        Select(first);

        // Ctrl+W closes.
        InputBindings.Add(new KeyBinding(new Command(() => WindowClosing.CloseSafely(this)), Key.W, ModifierKeys.Control));

        // Only on the way out; a change does not rebuild the page. A rebuild
        // would destroy the control right under the click being processed.
        Closed += (_, _) => { if (ReferenceEquals(s_shared, this)) s_shared = null; };
    }

    /// <summary>
    /// The page key is the enum name, matching the names given to SettingsPage in the constructor.
    /// </summary>
    internal void Select(SettingsSection section) => _panel.Select(section.ToString()!);

    internal SettingsPanel Panel => _panel;

    public static string SectionTitle(SettingsSection section) => section switch
    {
        SettingsSection.General => Strings.Settings_TabGeneral,
        SettingsSection.Translate => Strings.Settings_TabTranslate,
        SettingsSection.OpenAI => Strings.Settings_TabOpenAI,
        SettingsSection.Privacy => Strings.Settings_TabPrivacy,
        _ => Strings.Settings_TabAbout,
    };

    // Segoe MDL2 glyphs.
    private static string Glyph(SettingsSection section) => section switch
    {
        SettingsSection.General => "\uE713",
        SettingsSection.Translate => "\uE8C1",
        SettingsSection.OpenAI => "\uE8D7",
        SettingsSection.Privacy => "\uE72E",
        _ => "\uE946",
    };

    /// <summary>
    /// Called lazily through each page's factory. The default arm covers About and any section not
    /// listed.
    /// </summary>
    private FrameworkElement Build(SettingsSection section) => section switch
    {
        SettingsSection.General => GeneralPage(),
        SettingsSection.Translate => TranslatePage(),
        SettingsSection.OpenAI => OpenAIPage(),
        SettingsSection.Privacy => PrivacyPage(),
        _ => AboutPage(),
    };

    /// <summary>
    /// The restart row of the General page: hidden while the configured language
    /// is the running one, shown once a different choice was made.
    /// </summary>
    internal FrameworkElement? RestartRow { get; private set; }

    // ---- General -------------------------------------------------------

    private FrameworkElement GeneralPage()
    {
        var preferences = Preferences.Shared;
        var startup = SettingsParts.Switch();
        startup.IsChecked = Startup.IsEnabled;
        startup.Click += (_, _) =>
        {
            // The switch is set again from the actual state, so a start-up change that did not
            // take shows as unchanged.
            Startup.Set(startup.IsChecked == true);
            startup.IsChecked = Startup.IsEnabled;
        };
        // The switch carries no text of its own, so screen readers get the row's caption from this
        // name.
        System.Windows.Automation.AutomationProperties.SetName(startup, Strings.Settings_StartAtSignIn);

        // The interface language, listed by name, with the language code as
        // value. A change takes effect on the next start; the restart row
        // lights up once the configured language differs from the running one.
        var startedWith = Strings.Culture?.Name ?? "";
        var configured = preferences.Language ?? "";
        var items = new List<(string Text, string Value)> { (Strings.Language_System_windows, "") };
        items.AddRange(AppLanguage.Languages.Select(l => (l.Name, l.Code)));
        var language = Choice("Language", items, width: 180);
        // Shown by value, and set again after the save below: Choice re-binds
        // the picker to the configuration, and WPF re-evaluates the source at
        // the bind itself, ignoring any change the source raises during it, so
        // without the rebind a restored or reset language would stay unmarked.
        BindingOperations.ClearBinding(language, Selector.SelectedValueProperty);
        language.SelectedValue = configured;
        var restart = Row(Strings.Language_RestartNote, null, SettingsKit.Button(Strings.Language_RestartNow, App.Restart));
        restart.Visibility = configured == startedWith ? Visibility.Collapsed : Visibility.Visible;
        RestartRow = restart;
        language.SelectionChanged += (_, _) =>
        {
            var code = language.SelectedValue as string ?? "";
            preferences.Language = code.Length > 0 ? code : null;
            restart.Visibility = code == startedWith ? Visibility.Collapsed : Visibility.Visible;
        };

        // The shortcuts: hold-to-talk or press-to-talk, each with its gesture
        // and its translating twin. The captions show each shortcut's display name.
        var mode = Choice("Mode", new[] { (Strings.Settings_ModeHold, HotkeyMode.Hold), (Strings.Settings_ModeToggle, HotkeyMode.Toggle) }, width: 200);
        var holdKeys = Choice("HoldKeys", Shortcuts(HoldChoices, preferences.HoldKeys), width: 180);
        var toggleKeys = Choice("ToggleKeys", Shortcuts(ToggleChoices, preferences.ToggleKeys), width: 180);
        var translateHold = Choice("TranslateHoldKeys", Shortcuts(TranslateHoldChoices, preferences.TranslateHoldKeys), width: 180);
        var translateToggle = Choice("TranslateToggleKeys", Shortcuts(TranslateToggleChoices, preferences.TranslateToggleKeys), width: 180);
        // The keys row disappears with the mode it belongs to: hold shows the
        // two hold rows, toggle the two press ones.
        var holdRow = Row(Strings.Settings_DictateKeys, null, holdKeys);
        var translateHoldRow = Row(Strings.Settings_TranslateKeys, null, translateHold);
        var toggleRow = Row(Strings.Settings_DictateKeys, null, toggleKeys);
        var translateToggleRow = Row(Strings.Settings_TranslateKeys, null, translateToggle);
        void SyncMode()
        {
            // Reads the stored mode, not the picker. After a selection change it relies on the
            // picker's binding having already written the new mode.
            var hold = preferences.Mode == HotkeyMode.Hold;
            // Any mode other than Hold shows the press rows.
            holdRow.Visibility = translateHoldRow.Visibility = hold ? Visibility.Visible : Visibility.Collapsed;
            toggleRow.Visibility = translateToggleRow.Visibility = hold ? Visibility.Collapsed : Visibility.Visible;
        }
        SyncMode();
        // Changed is raised for the mode and shortcut pickers only, not for language, microphone
        // or start-up changes.
        mode.SelectionChanged += (_, _) => { SyncMode(); Changed?.Invoke(); };
        foreach (var keys in new[] { holdKeys, toggleKeys, translateHold, translateToggle })
            keys.SelectionChanged += (_, _) => Changed?.Invoke();

        // The dictation microphone: the system's choice, or one input named by
        // Windows; captured with each recording.
        var microphones = new List<(string Text, string Value)> { (Strings.Settings_DefaultMicrophone, "") };
        // Only a missing audio library is caught; any other failure from Names propagates out of
        // the page build.
        try { microphones.AddRange(Microphone.Names().Select(n => (n, n))); }
        catch (DllNotFoundException) { /* audio library missing: the chooser keeps only the default */ }
        var chosen = preferences.Microphone;
        // A saved microphone that Windows no longer lists is still offered under its own name, so
        // the picker keeps showing the stored choice.
        if (chosen is { Length: > 0 } && microphones.All(m => m.Value != chosen))
            microphones.Add((chosen, chosen));
        var microphone = Choice("Microphone", microphones, width: 200);

        // The language you speak, or the automatic one.
        var spoken = new List<(string Text, string Value)> { (Strings.Settings_SpokenLanguageAutomatic, "auto") };
        spoken.AddRange(AppLanguage.Languages.Select(l => (l.Name, l.Code)));
        var dictation = Choice("DictationLanguage", spoken, width: 200);

        return Page(SectionTitle(SettingsSection.General),
        [
            Card(Row(Strings.Settings_StartAtSignIn, null, startup), Row(Strings.Language_Label, null, language), restart),
            Header(Strings.Settings_SectionShortcuts),
            Card(Below(Row(Strings.Settings_Mode, Strings.Settings_ModeNote), mode), holdRow, translateHoldRow, toggleRow, translateToggleRow),
            Footer(Strings.Settings_ShortcutsNote),
            Header(Strings.Settings_SectionDictation),
            Card(Below(Row(Strings.Settings_SpokenLanguage, Strings.Settings_SpokenLanguageNote), dictation),
                SwitchRow(Strings.Settings_ShowWords, "ShowWords", Strings.Settings_ShowWordsNote)),
            Footer(Strings.Settings_FinalPassNote),
            Header(Strings.Settings_SectionMicrophone),
            Card(Row(Strings.Settings_Microphone, null, microphone)),
            .. (ObreZa.Direct.DirectApp.Updates?.SettingsSection() ?? []),
        ]);
    }

    /// <summary>A control under a row's label, at the row's left instead of the
    /// right.</summary>
    private static Grid Below(Grid row, FrameworkElement control)
    {
        control.HorizontalAlignment = HorizontalAlignment.Left;
        control.Margin = new Thickness(0, 8, 0, 0);
        ((StackPanel)row.Children[0]).Children.Add(control);
        return row;
    }

    private static IEnumerable<(string Text, string Value)> Shortcuts(string[] choices, string current)
    {
        // A shortcut beyond the offered ones keeps its own picker entry.
        var all = choices.ToList();
        // Only a shortcut that parses is added, and only once. An unparsable saved value gets no
        // entry of its own.
        if (Hotkey.Parse(current) is not null && !all.Contains(current)) all.Add(current);
        // A choice that fails to parse is shown by its raw text.
        return all.Select(c => (Hotkey.Parse(c)?.Display ?? c, c));
    }

    // ---- Translate -----------------------------------------------------

    private FrameworkElement TranslatePage()
    {
        // The target language, by name, code as value.
        var target = Choice("TranslateTo",
            Translation.Languages.Select(l => (TargetName(l), l.Code)),
            width: 200);
        return Page(SectionTitle(SettingsSection.Translate),
            Card(Row(Strings.Settings_TranslateInto, Strings.Settings_TranslateIntoNote, target)),
            Footer(Strings.Settings_TranslateNote));
    }

    /// <summary>A target language's native name, followed by its name in the
    /// app's language where that differs.</summary>
    internal static string TargetName(TargetLanguage language)
    {
        // Keeps the native name up to its first " (": "Chinese (Simplified)" gives "Chinese". A
        // translation equal to it, ignoring case, or a missing one, adds nothing.
        var english = language.NativeName.Split(" (")[0];
        var translated = AppLanguage.Text($"TargetLanguage_{language.Code}");
        return translated is { } t && !string.Equals(t, english, StringComparison.CurrentCultureIgnoreCase)
            ? $"{english} ({t})"
            : english;
    }

    // ---- OpenAI (the key) ----------------------------------------------

    private FrameworkElement OpenAIPage()
    {
        // No Width: inside the flexible Grid column, a width larger than that
        // column pushes the whole row wider than the card; the flexible column
        // (star) already takes the row's free space, and the minimum keeps the
        // field usable when the window is narrow.
        var field = new PasswordBox { MinWidth = 220, MaxWidth = 320 };
        System.Windows.Automation.AutomationProperties.SetName(field, Strings.Settings_ApiKey);
        var statusRow = Row("");
        // Row keeps its label as the first TextBlock of the StackPanel in its first child; this
        // cast and the one in Below depend on that layout.
        var status = (TextBlock)((StackPanel)statusRow.Children[0]).Children[0];
        status.TextWrapping = TextWrapping.Wrap;
        void Refresh() => status.Text = OpenAIKeyStore.Key is null ? Strings.Settings_NoKey : Strings.Settings_KeyStored;
        Refresh();

        bool SaveField()
        {
            var text = field.Password.Trim();
            // Empty or whitespace-only input saves nothing. It counts as success when a key is
            // already stored, so Test goes on with the stored key.
            if (text.Length == 0)
                return OpenAIKeyStore.Key is not null; // nothing typed: report, save nothing
            try
            {
                OpenAIKeyStore.Current.Write(text);
                // The field is cleared only after a successful write; on failure the typed key
                // stays for another try.
                field.Clear();
                status.Text = Strings.Settings_KeySaved;
                return true;
            }
            catch (Exception e) when (e is IOException or InvalidOperationException)
            {
                status.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Settings_KeySaveFailed, KeyStoreProblem(e));
                return false;
            }
        }

        // Declared before Test so the local function can disable it. It is assigned below, before
        // any click can run Test.
        Button? test = null;
        async void Test()
        {
            if (!SaveField() || OpenAIKeyStore.Key is not { } key)
            {
                // When the save failed, its message stays; only a missing key replaces it.
                if (OpenAIKeyStore.Key is null) status.Text = Strings.Settings_NoKey;
                return;
            }
            // Disabled while a test runs so tests cannot overlap. The finally block always enables
            // it again.
            test!.IsEnabled = false;
            status.Text = Strings.Settings_KeyTesting;
            try
            {
                // A key without chat access still works for dictation; so the
                // Realtime handshake is tried when the chat probe turns it down.
                var problem = await OpenAIHttp.TestKeyAsync(OpenAI.ApiBase, key, CancellationToken.None) is null ? null
                    : await RealtimeTranscriber.CheckAsync(OpenAI.ApiBase, key, CancellationToken.None);
                status.Text = problem?.Message ?? Strings.Settings_KeyWorks;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // Any failure except running out of memory is shown as a network problem with the
                // innermost exception's message.
                status.Text = new OpenAIProblem(ProblemKind.Network, Detail: e.GetBaseException().Message).Message;
            }
            finally { test.IsEnabled = true; }
        }

        test = Button(Strings.Settings_TestKey, Test);
        var save = Button(Strings.Settings_SaveKey, () => SaveField());
        var remove = Button(Strings.Settings_RemoveKey, () =>
        {
            try { OpenAIKeyStore.Current.Delete(); status.Text = Strings.Settings_KeyRemoved; }
            catch (Exception e) when (e is IOException or InvalidOperationException) { status.Text = KeyStoreProblem(e); }
        });
        // Handled stops Enter from reaching any other handler after the save.
        field.KeyDown += (_, e) => { if (e.Key == Key.Enter) { SaveField(); e.Handled = true; } };

        var keyRow = Row(Strings.Settings_ApiKey, Strings.Settings_ApiKeyNote_windows, field);
        // Beside the status text, aligned to the right: flowed in a WrapPanel so the
        // action buttons never overlap the status text when the form is narrow.
        var buttons = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        // Added in this order and aligned right, so Test ends up rightmost.
        foreach (var b in new[] { remove, save, test })
        {
            b.Margin = new Thickness(8, 4, 0, 4);
            buttons.Children.Add(b);
        }
        // Puts the buttons in the row grid's second column, next to the status text.
        Grid.SetColumn(buttons, 1);
        statusRow.Children.Add(buttons);

        return Page(SectionTitle(SettingsSection.OpenAI),
            Header(Strings.Settings_SectionKey),
            Card(keyRow, statusRow),
            Spacer(),
            Card(SettingsParts.LinkLine(Strings.Settings_GetKey, () => Website.Open(OpenAI.KeysPage),
                OpenAI.KeysPage, true, null, true)),
            Footer(Strings.Settings_PayNote));
    }

    /// <summary>
    /// A credential failure shows its error code in the formatted message; any other exception
    /// shows its own message.
    /// </summary>
    private static string KeyStoreProblem(Exception error) => error is Core.CredentialException c
        ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Settings_KeyStoreError_windows, c.Error)
        : error.Message;

    // ---- Privacy -------------------------------------------------------

    private static FrameworkElement PrivacyPage() =>
        Page(SectionTitle(SettingsSection.Privacy),
        [
            Card(Row(Strings.Privacy_SentTitle, Strings.Privacy_Sent), Row(Strings.Privacy_KeptTitle, Strings.Privacy_Kept_windows)),
            Header(Strings.Privacy_SectionBelsaRel),
            .. ObreZa.Direct.InstallationIdSettings.Section(),
            Footer(Strings.Privacy_BelsaRel),
        ]);

    // ---- About ---------------------------------------------------------

    // The About page's links.
    internal IReadOnlyList<System.Windows.UIElement> AboutLinks { get; private set; } = [];

    private StackPanel AboutPage()
    {
        static Grid Web(string text, string address) => SettingsParts.LinkLine(text, () => Website.Open(address), address, true, null, true);

        // The site pages follow the interface language.
        var culture = System.Globalization.CultureInfo.CurrentUICulture;
        var links = new List<System.Windows.UIElement>
        {
            Web("belsarel.com/voice", Website.Url(Website.Page.Home, culture)),
            Web(Strings.About_WhatsNew, Website.Url(Website.Page.WhatsNew, culture)),
            Web(Strings.Settings_Support, Website.Url(Website.Page.Support, culture)),
        };
        // Read once when the page is built, so the review link's text changes only on a later
        // build.
        var reviewed = Preferences.Shared.ReviewSent;
        links.Add(SettingsParts.LinkLine(
            reviewed ? Strings.Review_Sent : Strings.Review_Write,
            ObreZa.Direct.ReviewWindow.ShowSingle, null, !reviewed, null, false));
        links.Add(SettingsParts.LinkLine(Strings.Idea_Suggest, ObreZa.Direct.DirectApp.SuggestFeature, null, true, null, true));
        links.Add(Web(Strings.Settings_BuyCoffee, CoffeeLink.Address));
        AboutLinks = links;
        var privacyText = SettingsParts.Sub(Strings.About_PrivacyText);
        privacyText.FontSize = 13.5;
        privacyText.Margin = new Thickness(0, 12, 0, 12);
        var privacyLink = Web(Strings.Settings_PrivacyPolicy, Website.Url(Website.Page.Privacy, culture));

        var page = SettingsParts.About(AppIcons.Logo, "Voice",
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.About_Version, AppInfo.Version),
            Strings.About_Description,
            SettingsParts.Group(Strings.Settings_Links, links.ToArray()),
            SettingsParts.Group(Strings.Settings_TabPrivacy, privacyText, privacyLink));

        // The made-in-Switzerland footer, after the privacy notice.
        var note = SettingsParts.Note(AppInfo.Copyright + "  " + Strings.About_MadeInSwitzerland);
        note.Margin = new Thickness(2, 18, 0, 0);
        page.Children.Add(note);

        return page;
    }

    internal static readonly string[] HoldChoices = ["Ctrl+Win", "Ctrl+Alt", "Ctrl+Shift", "Alt+Win"];
    internal static readonly string[] ToggleChoices = ["Ctrl+Win+Space", "Ctrl+Alt+Space", "Ctrl+Shift+Space", "Alt+Win+Space", "F9"];
    // The translating twins: plain dictation plus shift.
    internal static readonly string[] TranslateHoldChoices = ["Ctrl+Win+Shift", "Ctrl+Alt+Shift", "Alt+Win+Shift"];
    internal static readonly string[] TranslateToggleChoices = ["Ctrl+Win+Shift+Space", "Ctrl+Alt+Shift+Space", "F10"];

    private sealed class Command(Action action) : ICommand
    {
        /// <summary>
        /// CanExecute is always true, so the event is never needed and handlers are not stored.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => action();
    }
}
