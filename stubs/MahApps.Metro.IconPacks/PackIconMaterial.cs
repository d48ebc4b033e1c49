/*
 * Stand-in for the MahApps.Metro.IconPacks package (not served here): PackIconMaterial, a control with a
 * Kind property, and the PackIconMaterialKind values that NetWorks names. It draws a plain dot in its
 * Foreground for every kind instead of the real glyphs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]

namespace MahApps.Metro.IconPacks;

public enum PackIconMaterialKind
{
    None,
    Alert,
    AlertCircle,
    AlertCircleOutline,
    Cancel,
    Check,
    CheckCircle,
    Close,
    Cog,
    Console,
    HelpCircle,
    HelpCircleOutline,
    InformationCircle,
    Lock,
    LockOpenVariantOutline,
    ShieldAlert,
    ShieldCheck,
}

public class PackIconMaterial : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconMaterialKind), typeof(PackIconMaterial),
        new FrameworkPropertyMetadata(PackIconMaterialKind.None, FrameworkPropertyMetadataOptions.AffectsRender));

    public PackIconMaterialKind Kind
    {
        get => (PackIconMaterialKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var size = Math.Min(ActualWidth, ActualHeight) / 2;
        if (size > 0)
            drawingContext.DrawEllipse(Foreground, null, new Point(ActualWidth / 2, ActualHeight / 2), size / 2, size / 2);
    }
}
