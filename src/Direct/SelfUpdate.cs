using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ObreZa.Foundation;
using ObreZa.Resources;

namespace ObreZa.Direct;

/// <summary>Replaces the running program with an update's installer.</summary>
public sealed class SelfUpdate
{
    public static SelfUpdate Shared { get; } = new();

    /// <summary>Set while an install runs, so another request only raises its window.</summary>
    private Window? _progress;

    /// <summary>
    /// Downloads the installer, runs it only when its length, SHA-256 and signature match, and quits
    /// so it can replace this copy. Any failure is told, and the program goes on as it was.
    /// </summary>
    public async void Install(UpdateInfo update)
    {
        if (update.Installer is not { } installer) return;
        if (_progress is not null) { _progress.Activate(); return; }

        var status = new TextBlock { Text = Strings.Update_Preparing, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) };
        var bar = new ProgressBar { Height = 4, Maximum = 1, IsIndeterminate = true };
        var window = _progress = new Window
        {
            Title = Strings.Update_ProgressTitle,
            Width = 360,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new StackPanel { Margin = new(24), Children = { status, bar } },
        };
        window.SetResourceReference(FrameworkElement.StyleProperty, typeof(Window));
        window.Show();
        try
        {
            // A folder of its own, so the installer keeps the name the site gave it.
            var path = Path.Combine(Directory.CreateTempSubdirectory("ObreZa-update-").FullName,
                Path.GetFileName(installer.File.LocalPath));
            status.Text = Strings.Update_Downloading;
            bar.IsIndeterminate = false;
            await installer.DownloadAsync(path, done => bar.Value = done);
            if (!await Task.Run(() => installer.Matches(path))) throw new InvalidDataException("The installer isn't the one the site signed.");
            status.Text = Strings.Update_Installing;
            bar.IsIndeterminate = true;
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            App.Quit();
        }
        catch (Exception)
        {
            // Includes the user turning down the installer's elevation prompt.
            WindowClosing.CloseSafely(window);
            _progress = null;
            _ = await new AlertDialog(Strings.Update_FailedTitle, Strings.Update_FailedText, [Strings.Dialog_OK], 0, 0).Present();
        }
    }
}
