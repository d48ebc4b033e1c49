/*
 * Builds and shows modal dialogs on a borderless window, returning which button was pressed and
 * any typed text. Static entry points create a fresh ThemedMessageBox, fill in its text and reveal
 * one content panel: details, an input box, a script preview or the passkey notice. They then pick
 * an icon and a button set, attach the dialog to the main window when that window is visible, and
 * block in ShowDialog. Button handlers write the chosen result and input into private fields and
 * set DialogResult, which closes the window, and the static caller then reads those fields.
 * ThemedDialog forwards to these entry points and adds the SSH fingerprint prompt.
 */
using NetWorks.Services;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MahApps.Metro.IconPacks;

namespace NetWorks.Helpers
{
    public partial class ThemedMessageBox : Window
    {
        /// <summary>
        /// Stays None when the window is closed some other way than its buttons, because only the
        /// click handlers assign it.
        /// </summary>
        private MessageBoxResult _themedResult = MessageBoxResult.None;
        /// <summary>
        /// Written only by BtnOk_Click, so it stays empty after Cancel, No or the title-bar close
        /// button.
        /// </summary>
        private string _inputText = string.Empty;

        public MessageBoxResult Result => _themedResult;
        public string InputValue => _inputText;

        public ThemedMessageBox()
        {
            InitializeComponent();
            // Limit height so the dialog always fits on screen regardless of monitor layout
            MaxHeight = SystemParameters.WorkArea.Height - 40;
        }

        /// <summary>
        /// Lets callers show the window themselves; unlike ShowInternal it sets no icon, owner or
        /// labels, and the caller reads Result and InputValue after ShowDialog.
        /// </summary>
        public ThemedMessageBox(string message, string title, MessageBoxButton buttons)
        {
            InitializeComponent();
            MaxHeight = SystemParameters.WorkArea.Height - 40;
            MessageText.Text = message;
            TitleText.Text = title;
            SetupButtons(buttons);
        }

        /// <summary>
        /// Makes one of four button combinations visible; OK and any unlisted value fall to the
        /// default branch, which shows OK alone. Every branch sets all four buttons explicitly
        /// instead of relying on the markup, where only OK starts visible.
        /// </summary>
        private void SetupButtons(MessageBoxButton buttons)
        {
            switch (buttons)
            {
                case MessageBoxButton.YesNo:
                    BtnOk.Visibility = Visibility.Collapsed;
                    BtnYes.Visibility = Visibility.Visible;
                    BtnNo.Visibility = Visibility.Visible;
                    BtnCancel.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.YesNoCancel:
                    BtnOk.Visibility = Visibility.Collapsed;
                    BtnYes.Visibility = Visibility.Visible;
                    BtnNo.Visibility = Visibility.Visible;
                    BtnCancel.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.OKCancel:
                    BtnOk.Visibility = Visibility.Visible;
                    BtnYes.Visibility = Visibility.Collapsed;
                    BtnNo.Visibility = Visibility.Collapsed;
                    BtnCancel.Visibility = Visibility.Visible;
                    break;
                default:
                    BtnOk.Visibility = Visibility.Visible;
                    BtnYes.Visibility = Visibility.Collapsed;
                    BtnNo.Visibility = Visibility.Collapsed;
                    BtnCancel.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Plain message without input; the input value returned by ShowInternal is discarded.
        /// </summary>
        public static MessageBoxResult Show(string message, string title = "NetWorks", 
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.Information)
        {
            return ShowInternal(message, title, buttons, image, false, false).Result;
        }

        public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage image, string details)
        {
            // A non-empty details string reveals the monospace details panel and widens the
            // window.
            return ShowInternal(message, title, buttons, image, false, false, null, null, null, details).Result;
        }

        public static MessageBoxResult Show(string message, string title,
            MessageBoxButton buttons, MessageBoxImage image,
            string yesLabel, string noLabel, string cancelLabel)
        {
            // Custom labels replace the text of the Yes, No and Cancel buttons; a null or empty
            // label keeps the default word.
            return ShowInternal(message, title, buttons, image, false, false, yesLabel, noLabel, cancelLabel).Result;
        }

        public static MessageBoxResult Show(string message, string title,
            MessageBoxButton buttons, MessageBoxImage image, string confirmText, string cancelText)
        {
            // A two-button question: confirmText labels Yes and cancelText labels No.
            return Show(message, title, buttons, image, confirmText, cancelText, null);
        }

        /// <summary>
        /// Each button's content is a StackPanel holding an icon at index 0 and a TextBlock at
        /// index 1, and only that TextBlock's text is replaced, so the icon stays. If the content
        /// has some other shape, the whole content becomes the plain label. Example: yesLabel
        /// "Connect" with noLabel null gives a check icon beside "Connect" and leaves "No"
        /// unchanged. The OK button is never relabelled.
        /// </summary>
        public void SetButtonLabels(string yesLabel, string noLabel, string cancelLabel)
        {
            if (!string.IsNullOrEmpty(yesLabel))
            {
                if (BtnYes.Content is StackPanel sp && sp.Children.Count > 1 && sp.Children[1] is TextBlock tb)
                    tb.Text = yesLabel;
                else
                    BtnYes.Content = yesLabel;
            }
            if (!string.IsNullOrEmpty(noLabel))
            {
                if (BtnNo.Content is StackPanel sp && sp.Children.Count > 1 && sp.Children[1] is TextBlock tb)
                    tb.Text = noLabel;
                else
                    BtnNo.Content = noLabel;
            }
            if (!string.IsNullOrEmpty(cancelLabel))
            {
                if (BtnCancel.Content is StackPanel sp && sp.Children.Count > 1 && sp.Children[1] is TextBlock tb)
                    tb.Text = cancelLabel;
                else
                    BtnCancel.Content = cancelLabel;
            }
        }

        /// <summary>
        /// Always OK/Cancel with the question icon. InputValue holds the typed text only after OK;
        /// after Cancel or close it is empty. isPassword selects the masked PasswordBox instead of
        /// the plain TextBox.
        /// </summary>
        public static (MessageBoxResult Result, string InputValue) ShowInput(string message, string title = "NetWorks", bool isPassword = true)
        {
            var result = ShowInternal(message, title, MessageBoxButton.OKCancel, MessageBoxImage.Question, true, isPassword);
            return (result.Result, result.InputValue);
        }

        /// <summary>
        /// Shared builder behind every Show and ShowInput overload: it configures a new window,
        /// blocks until the user closes it, then reads the result fields that the click handlers
        /// wrote.
        /// </summary>
        private static (MessageBoxResult Result, string InputValue) ShowInternal(string message, string title, MessageBoxButton buttons, MessageBoxImage image, bool showInput, bool isPassword, string? yesLabel = null, string? noLabel = null, string? cancelLabel = null, string? details = null)
        {
            var dialog = new ThemedMessageBox();
            dialog.MessageText.Text = message;
            dialog.TitleText.Text = title;

            // Populate and reveal the details/stack-trace panel when full exception detail is supplied
            if (!string.IsNullOrEmpty(details))
            {
                dialog.DetailsText.Text = details;
                dialog.DetailsPanel.Visibility = Visibility.Visible;
                dialog.Width = 560; // Widen dialog to accommodate stack trace lines
            }

            if (showInput)
            {
                // Only one input control is made visible, and BtnOk_Click relies on this when it
                // reads from whichever one is visible.
                if (isPassword)
                {
                    dialog.InputPassword.Visibility = Visibility.Visible;
                    dialog.InputPassword.Focus();
                }
                else
                {
                    dialog.InputBox.Visibility = Visibility.Visible;
                    dialog.InputBox.Focus();
                }
            }
            
            // Setup Icon Color
            switch (image)
            {
                case MessageBoxImage.Error:
                    dialog.MsgIcon.Kind = PackIconMaterialKind.AlertCircle;
                    dialog.MsgIcon.Foreground = new SolidColorBrush(Color.FromRgb(224, 67, 54));
                    break;
                case MessageBoxImage.Warning:
                    dialog.MsgIcon.Kind = PackIconMaterialKind.Alert;
                    dialog.MsgIcon.Foreground = new SolidColorBrush(Color.FromRgb(255, 160, 0));
                    break;
                case MessageBoxImage.Question:
                    dialog.MsgIcon.Kind = PackIconMaterialKind.HelpCircle;
                    dialog.MsgIcon.Foreground = (Brush)dialog.FindResource("BrushTextAccent");
                    break;
                // Information, None and any other value get the information icon with the themed
                // accent brush, the same brush that Question uses.
                default:
                    dialog.MsgIcon.Kind = PackIconMaterialKind.InformationCircle;
                    dialog.MsgIcon.Foreground = (Brush)dialog.FindResource("BrushTextAccent");
                    break;
            }

            dialog.SetupButtons(buttons);
            // Called even when all labels are null; SetButtonLabels skips each null or empty one.
            dialog.SetButtonLabels(yesLabel, noLabel, cancelLabel);
            // The main window becomes the owner only when it exists and is visible, so a dialog
            // shown during startup or while the main window is hidden has no owner and is not
            // centred over it.
            if (System.Windows.Application.Current.MainWindow != null &&
                System.Windows.Application.Current.MainWindow.IsVisible)
            {
                dialog.Owner = System.Windows.Application.Current.MainWindow;
            }

            // Activating once loaded brings the dialog to the foreground so it takes keyboard
            // input even without an owner.
            dialog.Loaded += (s, e) =>
            {
                dialog.Activate();
            };

            // Blocks until a handler sets DialogResult or the window is closed some other way.
            dialog.ShowDialog();
            return (dialog._themedResult, dialog._inputText);
        }

        /// <summary>
        /// Hides the normal message and shows the script name, its preview text and a Run as
        /// administrator check box, under an amber alert icon with OK and Cancel.
        /// </summary>
        public static (MessageBoxResult Result, bool RunAsAdmin) ShowScriptConfirm(string scriptName, string previewText, string title = "Confirm Script Execution")
        {
            var dialog = new ThemedMessageBox();
            dialog.TitleText.Text = title;
            dialog.MessageText.Visibility = Visibility.Collapsed;
            
            dialog.ScriptConfirmPanel.Visibility = Visibility.Visible;
            dialog.ScriptTitleText.Text = scriptName;
            dialog.ScriptPreviewText.Text = previewText;
            
            dialog.MsgIcon.Kind = PackIconMaterialKind.Alert;
            dialog.MsgIcon.Foreground = new SolidColorBrush(Color.FromRgb(255, 160, 0));
            dialog.SetupButtons(MessageBoxButton.OKCancel);
            if (System.Windows.Application.Current.MainWindow != null &&
                System.Windows.Application.Current.MainWindow.IsVisible)
            {
                dialog.Owner = System.Windows.Application.Current.MainWindow;
            }

            dialog.Loaded += (s, e) =>
            {
                dialog.Activate();
            };

            dialog.ShowDialog();
            
            // The check box state is read after the window closes and is returned whichever button
            // was used, so callers must check Result for OK before acting on RunAsAdmin.
            return (dialog._themedResult, dialog.ChkRunAsAdmin.IsChecked == true);
        }

        private void ChkRunAsAdmin_Checked(object sender, RoutedEventArgs e)
        {
            // The null check covers the handler running before InitializeComponent has connected
            // TxtAdminWarning, which is declared after the check box in the markup.
            if (TxtAdminWarning != null) TxtAdminWarning.Visibility = Visibility.Visible;
        }

        private void ChkRunAsAdmin_Unchecked(object sender, RoutedEventArgs e)
        {
            if (TxtAdminWarning != null) TxtAdminWarning.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The window has no system title bar, so dragging the custom title border moves it;
        /// DragMove is called only while the left button is down, as WPF requires.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // The title-bar close button counts as Cancel.
            _themedResult = MessageBoxResult.Cancel;
            DialogResult = false;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            _themedResult = MessageBoxResult.OK;
            // Reads from whichever input control ShowInternal made visible; when no input is shown
            // this takes the empty TextBox text.
            _inputText = InputPassword.Visibility == Visibility.Visible ? InputPassword.Password : InputBox.Text;
            DialogResult = true;
        }

        private void BtnYes_Click(object sender, RoutedEventArgs e)
        {
            _themedResult = MessageBoxResult.Yes;
            DialogResult = true;
        }

        private void BtnNo_Click(object sender, RoutedEventArgs e)
        {
            // No and Cancel both make ShowDialog return false, so callers tell them apart through
            // Result, not DialogResult.
            _themedResult = MessageBoxResult.No;
            DialogResult = false;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            _themedResult = MessageBoxResult.Cancel;
            DialogResult = false;
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser, because
                // .NET defaults it to false.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            }
            catch (Exception ex)
            {
                // A failed launch is logged instead of thrown, so the dialog stays open and
                // e.Handled stays false.
                LogService.Instance.WriteLogAsync($"Failed to launch link: {ex.Message}", LogLevel.ERROR);
            }
        }

        /// <summary>
        /// Shows the fixed passkey notice panel with its links, an amber alert icon and OK only;
        /// nothing is returned, so the call just waits until the user dismisses it.
        /// </summary>
        public static void ShowPasskeyAlert()
        {
            var dialog = new ThemedMessageBox();
            dialog.TitleText.Text = "Dell Passkey Not Detected";
            dialog.MessageText.Visibility = Visibility.Collapsed;
            dialog.PasskeyAlertPanel.Visibility = Visibility.Visible;
            
            dialog.MsgIcon.Kind = PackIconMaterialKind.Alert;
            dialog.MsgIcon.Foreground = new SolidColorBrush(Color.FromRgb(255, 160, 0));
            dialog.SetupButtons(MessageBoxButton.OK);
            if (System.Windows.Application.Current.MainWindow != null &&
                System.Windows.Application.Current.MainWindow.IsVisible)
            {
                dialog.Owner = System.Windows.Application.Current.MainWindow;
            }

            dialog.Loaded += (s, e) =>
            {
                dialog.Activate();
            };

            dialog.ShowDialog();
        }
    }

    /// <summary>
    /// Static entry point that forwards to ThemedMessageBox, so callers need not touch the window
    /// class; it adds the SSH fingerprint prompt, which is built on Show.
    /// </summary>
    public static class ThemedDialog
    {
        public static void ShowPasskeyAlert()
        {
            ThemedMessageBox.ShowPasskeyAlert();
        }

        public static MessageBoxResult Show(string message, string title = "NetWorks",
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.Information)
        {
            return ThemedMessageBox.Show(message, title, buttons, image);
        }

        public static MessageBoxResult Show(string message, string title,
            MessageBoxButton buttons, MessageBoxImage image,
            string yesLabel, string noLabel, string cancelLabel)
        {
            return ThemedMessageBox.Show(message, title, buttons, image, yesLabel, noLabel, cancelLabel);
        }

        public static (MessageBoxResult Result, bool RunAsAdmin) ShowScriptConfirm(
            string scriptName, string previewText, string title = "Confirm Script Execution")
        {
            return ThemedMessageBox.ShowScriptConfirm(scriptName, previewText, title);
        }

        public static (MessageBoxResult Result, string InputValue) ShowInput(string message, string title = "NetWorks", bool isPassword = true)
        {
            return ThemedMessageBox.ShowInput(message, title, isPassword);
        }

        /// <summary>
        /// First-connect / host-key-mismatch confirmation. Returns true only when the user explicitly chose Yes.
        /// </summary>
        public static bool ShowSshHostKeyConfirm(string host, string fingerprint, bool isMismatch)
        {
            // The mismatch text shows only the new fingerprint, since the saved one is not passed
            // in; the first-connect text shows the fingerprint being offered.
            var message = isMismatch
                ? "The SSH fingerprint for '" + host + "' is different from the one saved last time you connected.\n\n" +
                  "New fingerprint:\n" + fingerprint + "\n\n" +
                  "This is expected if this IP now points at a different system (common when the same address is reused across sites/racks) -- but if you expected this to be the same system as before, double-check before continuing.\n\nContinue connecting?"
                : "First time connecting to '" + host + "'. The authenticity of this host can't be established yet.\n\n" +
                  "SSH Fingerprint:\n" + fingerprint + "\n\n" +
                  "Continue connecting?";

            // The title also depends on isMismatch. Any result other than Yes maps to false,
            // including Cancel from the title-bar close button and None when the window is closed
            // some other way.
            return Show(message, isMismatch ? "SSH Fingerprint Changed" : "SSH Security Verification", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }
    }
}
