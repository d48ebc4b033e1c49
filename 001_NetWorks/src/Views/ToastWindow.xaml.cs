/*
 * Shows a self-dismissing popup: the constructor copies the application's merged dictionaries,
 * fills the title, message, icon and brush properties that the XAML binds to through its window,
 * and builds the dismissal timer without starting it. Once the window handle exists,
 * OnSourceInitialized slides the window up from the bottom edge of the work area and starts the
 * timer. A timer tick or a click leads to CloseWithAnimation, which fades the window and closes it
 * only when the fade ends. Hovering stops the timer, and leaving starts it again, so the full
 * interval runs anew.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using NetWorks.Models;
using System.Windows.Threading;
using NetWorks.Services;

namespace NetWorks.Views;

public partial class ToastWindow : Window
{
    /// <summary>
    /// Assigned in the constructor and started only in OnSourceInitialized.
    /// </summary>
    private DispatcherTimer? _closeTimer;
    private readonly TimeSpan _dismissDuration;
    
    /// <summary>
    /// Runs on a click, after the main window has been restored and before the fade begins.
    /// </summary>
    public Action? OnClicked { get; set; }

    /// <summary>
    /// These are dependency properties so the XAML's RelativeSource bindings update whenever
    /// SetType or the constructor assigns them.
    /// </summary>
    public static readonly DependencyProperty TitleTextProperty = DependencyProperty.Register(nameof(TitleText), typeof(string), typeof(ToastWindow));
    public static readonly DependencyProperty MessageTextProperty = DependencyProperty.Register(nameof(MessageText), typeof(string), typeof(ToastWindow));
    public static readonly DependencyProperty TypeIconProperty = DependencyProperty.Register(nameof(TypeIcon), typeof(Geometry), typeof(ToastWindow));
    public static readonly DependencyProperty TypeBrushProperty = DependencyProperty.Register(nameof(TypeBrush), typeof(Brush), typeof(ToastWindow));

    public string TitleText
    {
        get => (string)GetValue(TitleTextProperty);
        set => SetValue(TitleTextProperty, value);
    }

    public string MessageText
    {
        get => (string)GetValue(MessageTextProperty);
        set => SetValue(MessageTextProperty, value);
    }

    public Geometry TypeIcon
    {
        get => (Geometry)GetValue(TypeIconProperty);
        set => SetValue(TypeIconProperty, value);
    }

    public Brush TypeBrush
    {
        get => (Brush)GetValue(TypeBrushProperty);
        set => SetValue(TypeBrushProperty, value);
    }

    public ToastWindow(string title, string message, NotificationType type)
    {
        // The same dictionary instances are added before InitializeComponent and SetType, so the
        // window's own resource lookups see the application's theme entries.
        foreach (var dict in Application.Current!.Resources.MergedDictionaries)
        {
            Resources.MergedDictionaries.Add(dict);
        }

        InitializeComponent();
        TitleText = title;
        MessageText = message;

        SetType(type);

        // Adaptive dismissal timing: 4s for short toasts up to 14s for long ones,
        // based on combined text length (about 18 characters per second).
        var estimatedSeconds = (title.Length + message.Length) / 18;
        // Integer division truncates. For example, 20 + 70 = 90 characters gives 5 seconds, while
        // 30 characters gives 1 second, which is clamped up to 4.
        _dismissDuration = TimeSpan.FromSeconds(Math.Clamp(estimatedSeconds, 4, 14));

        _closeTimer = new DispatcherTimer
        {
            Interval = _dismissDuration
        };
        _closeTimer.Tick += (s, e) => CloseWithAnimation();

        // Pause timer on hover
        this.MouseEnter += (s, e) => _closeTimer?.Stop();
        this.MouseLeave += (s, e) => _closeTimer?.Start();
    }

    private void SetType(NotificationType type)
    {
        // A type with no matching case leaves the icon and brush unset. FindResource throws if an
        // icon key is missing, while the brushes fall back to fixed colours.
        switch (type)
        {
            case NotificationType.Info:
                TypeIcon = (Geometry)FindResource("IconInfo");
                // Info and Success both look up BrushTextAccent, so their fallback colours appear
                // only when that key is absent.
                TypeBrush = Application.Current.TryFindResource("BrushTextAccent") as Brush ?? Brushes.DodgerBlue;
                break;
            case NotificationType.Success:
                TypeIcon = (Geometry)FindResource("IconSuccess");
                TypeBrush = Application.Current.TryFindResource("BrushTextAccent") as Brush ?? Brushes.LimeGreen;
                break;
            case NotificationType.Warning:
                TypeIcon = (Geometry)FindResource("IconWarning");
                TypeBrush = Application.Current.TryFindResource("BrushTextWarning") as Brush ?? Brushes.Orange;
                break;
            case NotificationType.Error:
                TypeIcon = (Geometry)FindResource("IconError");
                TypeBrush = Application.Current.TryFindResource("BrushTextWarning") as Brush ?? Brushes.Red;
                break;
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // Position at bottom right
        var workArea = SystemParameters.WorkArea;
        // Width is the fixed 360 from the XAML, so a work area ending at x = 1920 gives Left =
        // 1550.
        Left = workArea.Right - Width - 10;
        // Initial position just below the visible screen for slide-up animation
        // No layout pass has run yet, so measure now to obtain the height.
        Measure(new Size(Width, double.PositiveInfinity));
        double targetTop = workArea.Bottom - DesiredSize.Height - 10;
        double startTop = workArea.Bottom;
        Top = startTop;

        // Slide up
        var slideAnim = new DoubleAnimation
        {
            From = startTop,
            To = targetTop,
            Duration = TimeSpan.FromSeconds(0.5),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        // The animation owns Top from here on, ending 10 pixels above the work area's bottom edge.
        BeginAnimation(TopProperty, slideAnim);

        // Starting here rather than in the constructor counts dismissal from when the window
        // appears.
        _closeTimer?.Start();
    }

    /// <summary>
    /// As a preview event, this fires for a click anywhere inside the border, including on the icon
    /// or text.
    /// </summary>
    private void MainBorder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        AppNavigation.RestoreMainWindow();
        OnClicked?.Invoke();
        CloseWithAnimation();
    }

    private void CloseWithAnimation()
    {
        // Stopping the timer first keeps a tick during the fade from starting a second fade.
        _closeTimer?.Stop();
        var fadeAnim = new DoubleAnimation
        {
            To = 0,
            Duration = TimeSpan.FromSeconds(0.4)
        };
        // Ensure window only closes after animation completes
        fadeAnim.Completed += (s, e) => this.Close();
        BeginAnimation(OpacityProperty, fadeAnim);
    }
}
