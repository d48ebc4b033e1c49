/*
 * A single-line box for one dotted IPv4 address (address, mask, gateway or DNS). It accepts only digits
 * and dots (typed or pasted), exposes the text as the Text property and raises TextChanged on each edit.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NetWorks.Controls;

public partial class IpAddressControl : UserControl
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(IpAddressControl),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextPropertyChanged));

    /// <summary>Raised whenever the address text changes, by typing or by code.</summary>
    public event EventHandler? TextChanged;

    public IpAddressControl()
    {
        InitializeComponent();
        DataObject.AddPastingHandler(PART_Box, OnPaste);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty) ?? "";
        set => SetValue(TextProperty, value ?? "");
    }

    private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (IpAddressControl)d;
        string text = e.NewValue as string ?? "";
        if (control.PART_Box.Text != text)
        {
            control.PART_Box.Text = text;
        }
        control.TextChanged?.Invoke(control, EventArgs.Empty);
    }

    private void PART_Box_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (Text != PART_Box.Text)
        {
            Text = PART_Box.Text;
        }
    }

    private void PART_Box_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '.');
    }

    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetData(typeof(string)) is string pasted
            && pasted.Trim().All(c => char.IsDigit(c) || c == '.'))
        {
            return;
        }
        e.CancelCommand();
    }
}
