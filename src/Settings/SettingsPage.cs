using System.Windows;

namespace ObreZa.Settings;

/// <summary>One section of the settings window; Build runs the first time the section is shown.</summary>
internal sealed record SettingsPage(string Key, string Title, string Glyph, Func<FrameworkElement> Build);
