/*
 * Stores one string per key in the user settings through a private ApplicationSettingsBase
 * subclass whose settings key is that key. A window's placement is saved as
 * "left,top,width,height,state" in invariant culture, and a docking layout as the UTF-8 text that
 * RadDocking saves.
 */
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Util;

/// <summary>
/// Keeps a window's placement and a docking's layout per key between runs, in the user settings.
/// </summary>
public static class WindowPlacement
{
    public static void LoadPlacement(Window window, string key)
    {
        var parts = new LayoutSettings(key).Value.Split(',');
        // A value with fewer or more than five parts leaves the window as it is.
        if (parts.Length != 5)
        {
            return;
        }

        // Invariant culture matches SavePlacement, so "100.5" reads back the same in any locale.
        var numbers = parts.Take(4).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        window.Left = numbers[0];
        window.Top = numbers[1];
        window.Width = numbers[2];
        window.Height = numbers[3];
        // Only Maximized is restored; any other saved state leaves the window in its normal state
        // at the saved bounds.
        if (parts[4] == nameof(WindowState.Maximized))
        {
            window.WindowState = WindowState.Maximized;
        }
    }

    public static void SavePlacement(Window window, string key)
    {
        // RestoreBounds gives the normal-state bounds even while the window is maximized, so
        // "100,50,800,600,Maximized" reopens maximized over that normal size.
        var bounds = window.RestoreBounds;
        new LayoutSettings(key).Save(string.Join(",", new[] { bounds.Left, bounds.Top, bounds.Width, bounds.Height }
            .Select(x => x.ToString(CultureInfo.InvariantCulture))) + "," + window.WindowState);
    }

    public static void LoadLayout(this RadDocking docking, string key)
    {
        var layout = new LayoutSettings(key).Value;
        if (layout.Length > 0)
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(layout));
            docking.LoadLayout(stream);
        }
    }

    public static void SaveLayout(this RadDocking docking, string key)
    {
        using var stream = new MemoryStream();
        docking.SaveLayout(stream);
        new LayoutSettings(key).Save(Encoding.UTF8.GetString(stream.ToArray()));
    }

    private sealed class LayoutSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Passing the key as the settings key gives each window or docking its own stored Value.
        /// </summary>
        public LayoutSettings(string key) : base(key)
        {
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Value
        {
            get { return (string)this[nameof(Value)]; }
            set { this[nameof(Value)] = value; }
        }

        /// <summary>
        /// Assigns the value and persists it straight away.
        /// </summary>
        public void Save(string value)
        {
            Value = value;
            Save();
        }
    }
}
