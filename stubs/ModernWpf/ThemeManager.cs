// Stand-in for the ModernWpf theme library (not served by a registry here): only the members
// App.OnStartup sets. It keeps the chosen theme and paints the application's window background and
// text in light or dark; null follows the system, which leaves WPF's own colours.
using System.Windows;
using System.Windows.Media;

namespace ModernWpf;

public enum ApplicationTheme { Light, Dark }

public class ThemeManager
{
    public static ThemeManager Current { get; } = new();

    private ApplicationTheme? _applicationTheme;

    public ApplicationTheme? ApplicationTheme
    {
        get => _applicationTheme;
        set
        {
            _applicationTheme = value;
            var resources = Application.Current?.Resources;
            if (resources == null) return;
            if (value == null)
            {
                resources.Remove(SystemColors.WindowBrushKey);
                resources.Remove(SystemColors.WindowTextBrushKey);
                resources.Remove(SystemColors.ControlTextBrushKey);
                return;
            }
            var dark = value == ModernWpf.ApplicationTheme.Dark;
            resources[SystemColors.WindowBrushKey]      = new SolidColorBrush(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Colors.White);
            resources[SystemColors.WindowTextBrushKey]  = new SolidColorBrush(dark ? Colors.White : Colors.Black);
            resources[SystemColors.ControlTextBrushKey] = new SolidColorBrush(dark ? Colors.White : Colors.Black);
        }
    }
}
