/*
 * A standalone WinUI window that plays one local video file with the player's built-in transport
 * controls. A top toolbar opens the file in another program or toggles full screen. The
 * constructor builds the whole visual tree in code, colours the title bar, and starts an
 * asynchronous resize that fits the window to the video's dimensions. Full-screen state lives in
 * _isFullScreen and _overlappedPresenter, which EnterFullScreen and ExitFullScreen keep in step
 * with the toolbar's visibility and the button label. F11 and Escape reach them through the root
 * grid's KeyDown handler.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Media.Core;
using Windows.Storage;
using WinRT.Interop;
using System.Diagnostics;

namespace Elvilin.App.Views;

public sealed class VideoPlayerWindow : Window
{
    private readonly string _path;
    private readonly MediaPlayerElement _player;
    private readonly Grid _root;
    private readonly StackPanel _toolbar;
    private readonly Button _fullscreenButton;
    /// <summary>
    /// The presenter captured in ConfigureWindow, so ExitFullScreen can put back the same
    /// resizable, maximizable and minimizable settings; it stays null if the initial presenter was
    /// not overlapped.
    /// </summary>
    private OverlappedPresenter? _overlappedPresenter;
    /// <summary>
    /// ToggleFullScreen branches on this flag, and Escape is only handled while it is true.
    /// </summary>
    private bool _isFullScreen;

    public VideoPlayerWindow(string path)
    {
        _path = path;
        Title = System.IO.Path.GetFileName(path);

        _player = new MediaPlayerElement
        {
            Source = MediaSource.CreateFromUri(new Uri(path)),
            AreTransportControlsEnabled = true,
            AutoPlay = true,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
        };

        var openButton = new Button
        {
            Content = "外部打开",
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 7, 14, 7),
        };
        openButton.Click += (_, _) => OpenExternally();

        _fullscreenButton = new Button
        {
            Content = "全屏",
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 7, 14, 7),
        };
        _fullscreenButton.Click += (_, _) => ToggleFullScreen();

        _toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(10),
            Background = Brush("#101216"),
        };
        _toolbar.Children.Add(openButton);
        _toolbar.Children.Add(_fullscreenButton);

        _root = new Grid
        {
            Background = Brush("#050608"),
            RequestedTheme = ElementTheme.Dark,
        };
        // Row 0 sizes to the toolbar and row 1 takes the remaining space, so collapsing the
        // toolbar lets the player fill the window.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_toolbar, 0);
        Grid.SetRow(_player, 1);
        _root.Children.Add(_toolbar);
        _root.Children.Add(_player);
        _root.KeyDown += Root_KeyDown;
        Content = _root;

        ApplyDarkButtonStyle(openButton);
        ApplyDarkButtonStyle(_fullscreenButton);

        ConfigureWindow();
        // Clearing the source when the window closes stops playback.
        Closed += (_, _) => _player.Source = null;
        // Fire-and-forget is acceptable because the method swallows its own exceptions; it runs
        // after ConfigureWindow, so its size replaces the default one.
        _ = ResizeToVideoAsync();
    }

    private void ConfigureWindow()
    {
        var hwnd = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
        var appWindow = AppWindow.GetFromWindowId(windowId);
        appWindow.Title = Title;
        // This default size stays if ResizeToVideoAsync fails or reads zero dimensions.
        appWindow.Resize(new Windows.Graphics.SizeInt32(960, 620));
        appWindow.TitleBar.BackgroundColor = Windows.UI.Color.FromArgb(255, 16, 18, 22);
        appWindow.TitleBar.ForegroundColor = Windows.UI.Color.FromArgb(255, 244, 247, 251);
        appWindow.TitleBar.InactiveBackgroundColor = Windows.UI.Color.FromArgb(255, 24, 26, 31);
        appWindow.TitleBar.InactiveForegroundColor = Windows.UI.Color.FromArgb(255, 150, 157, 170);
        appWindow.TitleBar.ButtonBackgroundColor = Windows.UI.Color.FromArgb(255, 16, 18, 22);
        appWindow.TitleBar.ButtonForegroundColor = Windows.UI.Color.FromArgb(255, 244, 247, 251);
        appWindow.TitleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(255, 48, 53, 64);
        appWindow.TitleBar.ButtonHoverForegroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255);
        appWindow.TitleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(255, 70, 76, 90);
        appWindow.TitleBar.ButtonPressedForegroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255);
        appWindow.TitleBar.ButtonInactiveBackgroundColor = Windows.UI.Color.FromArgb(255, 24, 26, 31);
        appWindow.TitleBar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(255, 150, 157, 170);
        // Any other presenter kind skips these settings and leaves _overlappedPresenter null.
        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            _overlappedPresenter = presenter;
            presenter.IsResizable = true;
            presenter.IsMaximizable = true;
            presenter.IsMinimizable = true;
        }
    }

    private async Task ResizeToVideoAsync()
    {
        // Any failure, such as a missing file or unreadable properties, leaves the window at its
        // current size.
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(_path);
            var properties = await file.Properties.GetVideoPropertiesAsync();
            // Zero dimensions mean the properties could not be read; the ratios below would then
            // be meaningless.
            if (properties.Width == 0 || properties.Height == 0) return;

            var hwnd = WindowNative.GetWindowHandle(this);
            var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(windowId);
            double width = properties.Width;
            double height = properties.Height;
            double maxWidth = 1280;
            double maxHeight = 820;
            // Scale is capped at 1, so videos are shrunk but never enlarged; for 1920x1080,
            // min(0.667, 0.759) gives 0.667 and a 1280x720 area.
            double scale = Math.Min(1, Math.Min(maxWidth / width, maxHeight / height));
            // The 640x360 floors apply to each axis separately, so a 300x600 video gets a 640x600
            // area and its aspect ratio changes.
            width = Math.Max(640, width * scale);
            height = Math.Max(360, height * scale);
            // The 58 extra pixels are added to the height on top of the video area, because Resize
            // sets the outer window size.
            appWindow.Resize(new Windows.Graphics.SizeInt32((int)Math.Round(width), (int)Math.Round(height + 58)));
        }
        catch
        {
        }
    }

    /// <summary>
    /// F11 toggles in both directions; Escape is ignored outside full screen so it can reach other
    /// handlers, and Handled stops either key from bubbling further.
    /// </summary>
    private void Root_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.F11)
        {
            ToggleFullScreen();
            e.Handled = true;
        }
        else if (e.Key == Windows.System.VirtualKey.Escape && _isFullScreen)
        {
            ExitFullScreen();
            e.Handled = true;
        }
    }

    private void ToggleFullScreen()
    {
        if (_isFullScreen)
            ExitFullScreen();
        else
            EnterFullScreen();
    }

    private void EnterFullScreen()
    {
        var hwnd = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
        var appWindow = AppWindow.GetFromWindowId(windowId);
        appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
        // The full-screen button is hidden along with the toolbar, so F11 and Escape are the only
        // ways back.
        _toolbar.Visibility = Visibility.Collapsed;
        _fullscreenButton.Content = "退出全屏";
        _isFullScreen = true;
    }

    private void ExitFullScreen()
    {
        var hwnd = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
        var appWindow = AppWindow.GetFromWindowId(windowId);
        // If no overlapped presenter was captured, a fresh one with default settings is used.
        appWindow.SetPresenter(_overlappedPresenter ?? OverlappedPresenter.Create());
        _toolbar.Visibility = Visibility.Visible;
        _fullscreenButton.Content = "全屏";
        _isFullScreen = false;
    }

    private void OpenExternally()
    {
        try
        {
            // Shell execution opens the path with the program associated with its file type; a
            // failure is swallowed without feedback.
            Process.Start(new ProcessStartInfo { FileName = _path, UseShellExecute = true });
        }
        catch
        {
        }
    }

    private static void ApplyDarkButtonStyle(Button button)
    {
        button.Background = Brush("#242936");
        button.Foreground = Brush("#F4F7FB");
        button.BorderBrush = Brush("#3B4253");
        button.BorderThickness = new Thickness(1);
        // These resource overrides make hover and pressed states use these brushes instead of the
        // theme's defaults.
        button.Resources["ButtonBackgroundPointerOver"] = Brush("#303746");
        button.Resources["ButtonBackgroundPressed"] = Brush("#3B4253");
        button.Resources["ButtonForegroundPointerOver"] = Brush("#FFFFFF");
        button.Resources["ButtonForegroundPressed"] = Brush("#FFFFFF");
    }

    /// <summary>
    /// Expects six hex digits after an optional '#', with alpha fixed at 255; "#0A0B0C" gives 10,
    /// 11, 12. Shorter input throws, and extra characters are ignored.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        var h = hex.TrimStart('#');
        return new SolidColorBrush(Windows.UI.Color.FromArgb(
            255,
            Convert.ToByte(h[..2], 16),
            Convert.ToByte(h.Substring(2, 2), 16),
            Convert.ToByte(h.Substring(4, 2), 16)));
    }
}
