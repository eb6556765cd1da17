using System.Diagnostics;
using System.Globalization;
using System.Windows;
using ObreZa.Core;
using ObreZa.Dictation;
using ObreZa.Direct;
using ObreZa.Foundation;
using ObreZa.Resources;
using ObreZa.Settings;
using ObreZa.Shell;

namespace ObreZa;

/// <summary>
/// The program: a tray icon and a keyboard hook, with windows only when asked for, so it runs on
/// with none open until Quit.
/// </summary>
internal sealed class App : Application
{
    /// <summary>The service options, passed on again to the copy that Restart starts.</summary>
    private static readonly List<string> s_options = [];
    private static TrayIcon? s_tray;

    public static DictationController? Dictation { get; private set; }

    [STAThread]
    public static void Main(string[] args) => new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();

    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, error) =>
        {
            error.Handled = true;
            _ = new AlertDialog(Strings.App_UnexpectedErrorTitle, error.Exception.Message, [Strings.Dialog_OK], 0, 0).Present();
        };
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/ObreZa;component/Resources/Theme.xaml") });

        if (Preferences.Shared.Language is { Length: > 0 } language)
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = Strings.Culture = CultureInfo.GetCultureInfo(language);
        Hotkey.KeyNames = AppLanguage.Text;

        // --background is what the sign-in Run key passes (see Startup); --openai and --site point
        // the program at other servers, such as the stand-ins.
        bool background = false;
        for (int i = 0; i < e.Args.Length; i++)
        {
            if (e.Args[i] == "--background") background = true;
            else if (e.Args[i] is "--openai" or "--site" && i + 1 < e.Args.Length
                     && OpenAI.ParseApiBase(e.Args[i + 1]) is { } address)
            {
                if (e.Args[i] == "--openai") OpenAI.ApiBase = address; else Website.Base = address;
                s_options.AddRange([e.Args[i], e.Args[++i]]);
            }
        }

        s_tray = new TrayIcon();
        Dictation = new DictationController();
        DirectApp.Start();
        if (!background) SettingsWindow.ShowSingle();
    }

    public static void Quit()
    {
        WindowClosing.Quitting = true;
        Dictation?.Dispose();
        s_tray?.Dispose();
        Current.Shutdown();
    }

    /// <summary>A new copy in the language now chosen, then this one goes.</summary>
    public static void Restart()
    {
        var start = new ProcessStartInfo(Environment.ProcessPath!);
        s_options.ForEach(start.ArgumentList.Add);
        Process.Start(start);
        Quit();
    }
}
