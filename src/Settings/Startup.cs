using System;
using Microsoft.Win32;

namespace ObreZa.Settings;

// Launch-at-login via the Windows per-user Run key.
public static class Startup {
  private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

  // Tests flip this flag and read it back; it never touches the real hive.
  internal static bool? ForTests { get; set; }

  public static bool IsEnabled {
    get {
      if (ForTests is { } flag)
        return flag;
      using var key = Registry.CurrentUser.OpenSubKey(RunKey);
      // A missing key, a missing value or a non-string value all read as disabled.
      return key?.GetValue("ObreZa") is string;
    }
  }

  public static void Set(bool enabled) {
    if (ForTests is not null) {
      ForTests = enabled;
      return;
    }

    using var key = Registry.CurrentUser.CreateSubKey(RunKey);
    if (enabled) {
      // Quoted so a path containing spaces stays one argument when Windows runs the entry at
      // sign-in.
      key.SetValue("ObreZa", $"\"{Environment.ProcessPath}\" --background");
    } else {
      key.DeleteValue("ObreZa", throwOnMissingValue: false);
    }
  }
}
