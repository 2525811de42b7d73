/*
 * Sets up the Avalonia app with a light Fluent theme and custom accent colors, then opens the main
 * window under a classic desktop lifetime.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Moa.Desktop;

public sealed class App : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Light;
        Styles.Add(new FluentTheme());
        // Overrides the Fluent accent resources so accent-styled controls use these colors.
        Resources["SystemAccentColor"] = Avalonia.Media.Color.Parse("#087F72");
        Resources["SystemAccentColorDark1"] = Avalonia.Media.Color.Parse("#066B60");
        Resources["SystemAccentColorLight1"] = Avalonia.Media.Color.Parse("#20A494");
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes, such as single-view, get no window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
