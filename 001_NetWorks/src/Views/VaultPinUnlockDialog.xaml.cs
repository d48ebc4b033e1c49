/*
 * Guards vault access behind a PIN check. Input stays disabled while VaultPinService reports a
 * lockout, and the lockout is checked again once a second until it clears. Unlock closes with true
 * only after VerifyPin succeeds. Forgot PIN asks for Windows account credentials, shows a warning
 * that includes the credential count, wipes the vault and PIN, offers setup of a new PIN, and
 * closes with false.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using NetWorks.Helpers;

namespace NetWorks.Views
{
    public partial class VaultPinUnlockDialog : Window
    {
        /// <summary>
        /// The timer is non-null only while a countdown runs; CheckLockout creates it once and
        /// discards it when the lockout ends, so repeated ticks never stack timers.
        /// </summary>
        private DispatcherTimer? _lockoutTimer;

        /// <summary>
        /// The first constant is the flag passed to the credential prompt; the second is the result
        /// that means the user dismissed it.
        /// </summary>
        const uint CREDUIWIN_ENUMERATE_CURRENT_USER = 0x200;
        const uint ERROR_CANCELLED = 1223;

        /// <summary>
        /// The layout is sequential with Unicode strings so it matches the native struct; cbSize
        /// must hold its marshalled size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CREDUI_INFO
        {
            public int cbSize;
            public IntPtr hwndParent;
            public string pszMessageText;
            public string pszCaptionText;
            public IntPtr hbmBanner;
        }

        [DllImport("credui.dll", CharSet = CharSet.Unicode)]
        static extern uint CredUIPromptForWindowsCredentials(
            ref CREDUI_INFO notificationInfo,
            uint authError,
            ref uint authPackage,
            IntPtr inAuthBuffer,
            uint inAuthBufferSize,
            out IntPtr outAuthBuffer,
            out uint outAuthBufferSize,
            ref bool saveCredentials,
            uint flags);

        [DllImport("ole32.dll")]
        static extern void CoTaskMemFree(IntPtr ptr);

        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CredUnPackAuthenticationBuffer(uint dwFlags, IntPtr pAuthBuffer, uint cbAuthBuffer,
            StringBuilder pszUserName, ref int pcchMaxUserName, StringBuilder pszDomainName, ref int pcchMaxDomainName,
            StringBuilder pszPassword, ref int pcchMaxPassword);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool LogonUser(string lpszUsername, string? lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Unpacks the prompt's credentials, logs them on, and accepts them only if they belong to
        /// the account running this process.
        /// </summary>
        private static bool ValidateWindowsCredentials(IntPtr buffer, uint size)
        {
            var user = new StringBuilder(513);
            var domain = new StringBuilder(338);
            var pass = new StringBuilder(257);
            int userLen = user.Capacity, domainLen = domain.Capacity, passLen = pass.Capacity;
            // 0x1 = CRED_PACK_PROTECTED_CREDENTIALS
            if (!CredUnPackAuthenticationBuffer(0x1, buffer, size, user, ref userLen, domain, ref domainLen, pass, ref passLen)) return false;
            var name = user.ToString();
            var dom = domain.ToString();
            int slash = name.IndexOf('\\');
            if (dom.Length == 0 && slash >= 0) { dom = name.Substring(0, slash); name = name.Substring(slash + 1); }
            // 2 = LOGON32_LOGON_INTERACTIVE, 0 = LOGON32_PROVIDER_DEFAULT
            bool ok = LogonUser(name, dom.Length == 0 ? null : dom, pass.ToString(), 2, 0, out var token);
            pass.Clear();
            if (!ok) return false;
            try
            {
                using var id = new WindowsIdentity(token);
                using var current = WindowsIdentity.GetCurrent();
                return id.User != null && id.User == current.User;
            }
            finally { CloseHandle(token); }
        }

        public VaultPinUnlockDialog()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TxtPin.Focus();
            // This runs on load so that a dialog opened during a lockout starts disabled with the
            // countdown already showing.
            CheckLockout();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void CheckLockout()
        {
            var remaining = VaultPinService.GetLockoutRemaining();
            if (remaining.HasValue)
            {
                TxtPin.IsEnabled = false;
                BtnUnlock.IsEnabled = false;
                // The cast truncates, so 29.7 seconds remaining is shown as 29.
                TxtError.Text = $"Too many attempts -- try again in {(int)remaining.Value.TotalSeconds} seconds";
                TxtError.Visibility = Visibility.Visible;

                if (_lockoutTimer == null)
                {
                    _lockoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    _lockoutTimer.Tick += (s, e) => CheckLockout();
                    _lockoutTimer.Start();
                }
            }
            else
            {
                TxtPin.IsEnabled = true;
                BtnUnlock.IsEnabled = true;
                // Only the lockout message is hidden; an "Incorrect PIN" text left from the last
                // attempt stays visible.
                if (TxtError.Text.StartsWith("Too many attempts")) TxtError.Visibility = Visibility.Collapsed;
                
                if (_lockoutTimer != null)
                {
                    _lockoutTimer.Stop();
                    _lockoutTimer = null;
                }
            }
        }

        private void BtnUnlock_Click(object sender, RoutedEventArgs e)
        {
            // Any attempt is refused while a lockout is active, even if this handler is reached
            // with the button still enabled.
            if (VaultPinService.GetLockoutRemaining().HasValue) return;

            if (VaultPinService.VerifyPin(TxtPin.Password))
            {
                DialogResult = true;
                Close();
            }
            else
            {
                TxtPin.Clear();
                TxtError.Text = "Incorrect PIN";
                TxtError.Visibility = Visibility.Visible;
                // If this failure started a lockout, the call disables input and starts the
                // countdown timer immediately.
                CheckLockout();
            }
        }

        private void TxtPin_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter is handled here because Unlock is not the default button; the IsEnabled check
            // keeps Enter inactive during a lockout.
            if (e.Key == Key.Enter && BtnUnlock.IsEnabled)
            {
                BtnUnlock_Click(sender, e);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnForgotPin_Click(object sender, RoutedEventArgs e)
        {
            var credUiInfo = new CREDUI_INFO
            {
                cbSize = Marshal.SizeOf(typeof(CREDUI_INFO)),
                hwndParent = new WindowInteropHelper(this).Handle,
                pszMessageText = "Verify your Windows account to reset your Vault PIN",
                pszCaptionText = "NetWorks Vault PIN Reset",
                hbmBanner = IntPtr.Zero
            };

            uint authPackage = 0;
            bool save = false;
            IntPtr outBuffer;
            uint outBufferSize;

            uint result = CredUIPromptForWindowsCredentials(
                ref credUiInfo,
                0,
                ref authPackage,
                IntPtr.Zero,
                0,
                out outBuffer,
                out outBufferSize,
                ref save,
                CREDUIWIN_ENUMERATE_CURRENT_USER);

            if (result == ERROR_CANCELLED) return; // User cancelled Windows auth
            
            // The returned credentials are checked against the current Windows account, then the
            // buffer is freed.
            bool verified = result == 0 && ValidateWindowsCredentials(outBuffer, outBufferSize);
            if (outBuffer != IntPtr.Zero) CoTaskMemFree(outBuffer);

            // Any other non-zero result or unverified credentials end here without changing anything.
            if (verified)
            {
                // A null credential list is counted as 0 in the warning.
                var count = SettingsManager.Current.HubCredentials?.Count ?? 0;
                var confirmMsg = $"This will permanently delete all {count} saved credentials in the Vault " +
                                 $"and reset your PIN. Any Presets or Hubs referencing them will lose their saved credential link. " +
                                 $"This cannot be undone. Continue?";
                
                var confirm = ThemedDialog.Show(confirmMsg, "Warning", 
                    MessageBoxButton.YesNo, MessageBoxImage.Information);
                
                if (confirm == MessageBoxResult.Yes)
                {
                    VaultPinService.WipeVaultAndPin();
                    
                    // Prompt to set up a new PIN right away
                    var setupDlg = new VaultPinSetupDialog
                    {
                        Owner = this.Owner
                    };
                    setupDlg.ShowDialog();
                    
                    // Setting DialogResult on a modal window closes it; false means the caller
                    // never treats the vault as unlocked after a reset, even if a new PIN was just
                    // set.
                    DialogResult = false;
                }
            }
        }
    }
}
