using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BelleTia.App;

/// <summary>The app's own window frame: dark, with the caption drawn by the window itself, and the
/// BelleTia wordmark.</summary>
public static class Chrome
{
    /// <summary>
    /// Frozen brushes are immutable and can be shared by every window and thread.
    /// </summary>
    static readonly Brush Ink = Frozen("#0D1116");
    static readonly Brush Gold = Frozen("#F0C860");
    static readonly Brush Paper = Frozen("#ECE7DA");

    /// <summary>Takes the caption over: the top 36 pixels drag the window, and every button in the
    /// window stays clickable there.</summary>
    public static void Apply(Window w)
    {
        // No glass and no system caption buttons, so the window draws its own buttons inside the
        // 36-pixel caption.
        WindowChrome.SetWindowChrome(w, new WindowChrome
        {
            CaptionHeight = 36, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false,
        });
        w.Background = Ink;
        w.Foreground = Paper;
        w.FontFamily = new FontFamily("Segoe UI");
        // The visual tree is complete only once the window has loaded. Buttons added after that
        // are not made clickable in the caption.
        w.Loaded += (_, _) => Clickable(w);
    }

    static void Clickable(DependencyObject d)
    {
        // Inside the caption area WindowChrome takes mouse input for dragging unless an element is
        // marked hit-test visible.
        if (d is Button) WindowChrome.SetIsHitTestVisibleInChrome((IInputElement)d, true);
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++) Clickable(VisualTreeHelper.GetChild(d, i));
    }

    /// <summary>"Belle" in gold and "Tia" in paper white, at <paramref name="size"/> points.</summary>
    public static void FillWordmark(Panel panel, double size)
    {
        // Cleared first, so calling this again replaces the wordmark rather than adding to it.
        panel.Children.Clear();
        panel.Children.Add(new TextBlock { Text = "Belle", Foreground = Gold, FontSize = size, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Tia", Foreground = Paper, FontSize = size, FontWeight = FontWeights.Light });
    }

    /// <summary>Readies <paramref name="web"/> for the app's pages at https://pathfinder.local/ (the
    /// <c>web</c> folder beside the program), with the browser's own menus, zoom and tools off. Without
    /// the WebView2 runtime it shows <paramref name="fallback"/> with <paramref name="missing"/> instead,
    /// and gives null.</summary>
    public static async Task<CoreWebView2?> HostAsync(WebView2 web, TextBlock fallback, string missing)
    {
        try
        {
            // The browser profile lives under DataDir, so BELLETIA_DATA isolates it as well.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppSettings.DataDir, "WebView2"));
            await web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            web.Visibility = Visibility.Collapsed;
            fallback.Visibility = Visibility.Visible;
            fallback.Text = missing;
            return null;
        }
        var core = web.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        // Pages are served from the local folder under this host name. DenyCors keeps cross-origin
        // requests from other origins out of it.
        core.SetVirtualHostNameToFolderMapping("pathfinder.local", Path.Combine(AppContext.BaseDirectory, "web"),
            CoreWebView2HostResourceAccessKind.DenyCors);
        return core;
    }

    internal static Brush Frozen(string hex)
    {
        // The converter throws on a malformed colour string. These are fixed literals.
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }
}
