/*
 * Turns a hub definition into a runnable screen that connects to devices and runs commands in a
 * terminal. A hub is either read and validated from a JSON file or passed in directly. The second
 * LoadHub shows one card per block type and fills it from the first block of that type, or from
 * all of them for actions and inputs. The targets combo and the credential selector set the target
 * and the effective username and password. The action buttons and the SSH auto-connect read those
 * values when they run. All terminal sessions live in one lazily created terminal control, and
 * most paths dispose and clear its sessions before adding a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;
using NetWorks.ViewModels;
using NetWorks.Controls;

namespace NetWorks.Views;

public partial class CustomHubRunnerView : UserControl
{
    /// <summary>
    /// The hub currently shown; null until a LoadHub call succeeds, and the event handlers check
    /// for that.
    /// </summary>
    private CustomHub? _hub;
    /// <summary>
    /// Created on first use by InitializeTerminalControl and then reused, so every tab belongs to
    /// this single instance.
    /// </summary>
    private UnifiedTerminalControl? _terminalControl;
    /// <summary>
    /// True only while the second LoadHub runs, so ComboTargets_SelectionChanged ignores the
    /// selection that loading sets itself.
    /// </summary>
    private bool _isLoadingHub;
    /// <summary>
    /// The hub's first CredentialBlock. ApplyRuntimeCredential uses it as the fallback source when
    /// no vault credential matches.
    /// </summary>
    private CredentialBlock? _credBlock;
    /// <summary>
    /// Set only by ApplyRuntimeCredential; these are the values that SSH sessions and command
    /// substitution use.
    /// </summary>
    private string _effectiveUsername = "";
    private string _effectivePassword = "";

    public CustomHubRunnerView()
    {
        InitializeComponent();
    }

    public void LoadHub(string hubId)
    {
        try
        {
            // Hub files live under the per-user application data folder as
            // NetWorks\Hubs\{hubId}.json.
            var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NetWorks", "Hubs");
            var path = Path.Combine(appDataPath, $"{hubId}.json");
            if (!File.Exists(path))
            {
                ThemedDialog.Show($"Custom Hub file not found: {hubId}", "Error", MessageBoxButton.OK, MessageBoxImage.Information);
                MainViewModel.Instance?.NavigateCommand.Execute("Hubs");
                return;
            }
            var json = File.ReadAllText(path);
            // The result is a tuple: Item1 tells whether the hub is valid, Item2 holds the
            // message, and Item3 holds the parsed hub. A null hub is rejected even when Item1 is
            // true.
            var result = HubSchemaValidator.ValidateAndParse(json);
            if (!result.Item1 || result.Item3 == null)
            {
                ThemedDialog.Show("Invalid Hub Definition: " + result.Item2, "Error", MessageBoxButton.OK, MessageBoxImage.Information);
                MainViewModel.Instance?.NavigateCommand.Execute("Hubs");
                return;
            }
            // This line is reached only with a validated, non-null hub. Each failure above shows a
            // dialog and returns the user to the hub list instead.
            LoadHub(result.Item3, hubId);
        }
        catch (Exception ex)
        {
            ThemedDialog.Show("Failed to launch Hub: " + ex.Message, "Launch Error", MessageBoxButton.OK, MessageBoxImage.Information);
            MainViewModel.Instance?.NavigateCommand.Execute("Hubs");
        }
    }
    /// <summary>
    /// Any exception in here is shown as a dialog without navigating away, and the finally block
    /// always clears _isLoadingHub so later target changes are handled again.
    /// </summary>
    public void LoadHub(CustomHub hub, string hubId = "")
    {
        _isLoadingHub = true;
        try
        {
            _hub = hub;
            // The preview id changes what the back button says and hides the close button, because
            // a preview returns to the designer rather than to the hub list.
            if (hubId == "temp_preview")
            {
                BtnBack.Content = "← Back to Designer";
                BtnCloseHub.Visibility = Visibility.Collapsed;
            }
            else
            {
                BtnBack.Content = "Back to Hubs";
                BtnCloseHub.Visibility = Visibility.Visible;
            }
            TxtHubName.Text = _hub.Name;
            TxtHubDesc.Text = string.IsNullOrEmpty(_hub.Description) ? "Automated custom connections." : _hub.Description;
            try
            {
                // The icon name is parsed as an enum member. An unknown or null name throws, and
                // the catch falls back to a fixed icon value.
                HubIcon.Kind = (MahApps.Metro.IconPacks.PackIconMaterialKind)Enum.Parse(typeof(MahApps.Metro.IconPacks.PackIconMaterialKind), _hub.IconKind);
            }
            catch
            {
                HubIcon.Kind = (MahApps.Metro.IconPacks.PackIconMaterialKind)5931;
            }
            // A header block's title replaces the hub name that was set above.
            var header = _hub.Blocks.OfType<HeaderBlock>().FirstOrDefault();
            if (header != null)
            {
                TxtHubName.Text = header.Title;
            }
            var targetGrid = _hub.Blocks.OfType<TargetGridBlock>().FirstOrDefault();
            if (targetGrid != null)
            {
                CardTargets.Visibility = Visibility.Visible;
                if (!string.IsNullOrEmpty(targetGrid.CustomLabel))
                {
                    TxtTargetsHeader.Text = targetGrid.CustomLabel;
                }
                else
                {
                    TxtTargetsHeader.Text = "Target Device List";
                }
                // Targets are comma-separated and each entry is trimmed. For example, "r1, r2,,r3"
                // gives ["r1","r2","r3"]. An entry of only spaces still yields an empty string,
                // because trimming happens after empty entries are removed.
                var targetsList = targetGrid.Targets.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).ToList();
                ComboTargets.ItemsSource = targetsList;
                if (targetsList.Count > 0)
                {
                    // Selecting the first target raises SelectionChanged, but _isLoadingHub stops
                    // that handler from opening an SSH session in the middle of loading.
                    ComboTargets.SelectedIndex = 0;
                }
            }
            else
            {
                CardTargets.Visibility = Visibility.Collapsed;
            }
            var credBlock = _hub.Blocks.OfType<CredentialBlock>().FirstOrDefault();
            // The field is set before the combo is filled so that ApplyRuntimeCredential, which
            // can also run from the combo's own SelectionChanged, sees the current block.
            _credBlock = credBlock;
            if (credBlock != null)
            {
                CardCredentials.Visibility = Visibility.Visible;
                if (!string.IsNullOrEmpty(credBlock.CustomLabel))
                {
                    TxtCredentialsHeader.Text = credBlock.CustomLabel;
                }
                else
                {
                    TxtCredentialsHeader.Text = "Connection Credentials";
                }
                // Populate vault selector
                ComboRuntimeCredential.ItemsSource = null;
                // The selector is reset to null first so that WPF rebinds to a fresh copy of the
                // vault list.
                ComboRuntimeCredential.ItemsSource = SettingsManager.Current.HubCredentials?.ToList();
                // If no vault entry has this id, nothing is selected, and ApplyRuntimeCredential
                // falls back to the block's own username.
                ComboRuntimeCredential.SelectedValue = credBlock.SelectedCredentialId;
                // Apply the initial credential
                ApplyRuntimeCredential();
            }
            else
            {
                CardCredentials.Visibility = Visibility.Collapsed;
            }
            // Every action block gets its own entry in the list, but only the first block's label
            // sets the card header.
            var actionBlocks = _hub.Blocks.OfType<ActionRunnerBlock>().ToList();
            if (actionBlocks.Count > 0)
            {
                CardActions.Visibility = Visibility.Visible;
                
                var firstAction = actionBlocks.FirstOrDefault();
                if (firstAction != null && !string.IsNullOrEmpty(firstAction.CustomLabel))
                {
                    TxtActionsHeader.Text = firstAction.CustomLabel;
                }
                else
                {
                    TxtActionsHeader.Text = "Hub Scripts & Commands";
                }
                
                ListActions.ItemsSource = actionBlocks;
            }
            else
            {
                CardActions.Visibility = Visibility.Collapsed;
            }
            var varInputBlocks = _hub.Blocks.OfType<VariableInputBlock>().ToList();
            if (varInputBlocks.Count > 0)
            {
                CardVariableInputs.Visibility = Visibility.Visible;
                
                var firstInput = varInputBlocks.FirstOrDefault();
                if (firstInput != null && !string.IsNullOrEmpty(firstInput.CustomLabel))
                {
                    TxtVariableInputsHeader.Text = firstInput.CustomLabel;
                }
                else
                {
                    TxtVariableInputsHeader.Text = "Custom Settings & Inputs";
                }
                ListVariableInputs.ItemsSource = varInputBlocks;
            }
            else
            {
                CardVariableInputs.Visibility = Visibility.Collapsed;
            }
            var terminalBlock = _hub.Blocks.OfType<TerminalBlock>().FirstOrDefault();
            if (terminalBlock != null)
            {
                CardTerminal.Visibility = Visibility.Visible;
                if (!string.IsNullOrEmpty(terminalBlock.CustomLabel))
                {
                    TxtTerminalHeader.Text = terminalBlock.CustomLabel;
                }
                else
                {
                    TxtTerminalHeader.Text = "TERMINAL OUTPUT SCREEN";
                }
                // The terminal column takes the remaining width next to a 15-pixel splitter. The
                // branch without a terminal sets both widths to zero so the left panel fills the
                // view.
                ColRightPanel.Width = new GridLength(1, GridUnitType.Star);
                ColSplitter.Width = new GridLength(15);
                RunnerSplitter.Visibility = Visibility.Visible;
                // This disposes any sessions left from a previously loaded hub, so a single
                // session is then opened for the new hub's shell type.
                InitializeTerminalControl();
                if (_terminalControl != null && _terminalControl.Sessions.Count == 0)
                {
                    if (terminalBlock.ShellType == "PTY")
                    {
                        _terminalControl.AddLocalTab("Local Shell", autoRun: false);
                    }
                    else if (terminalBlock.ShellType == "SSH")
                    {
                        // This uses the first target and the credentials applied above; without a
                        // target or a username, a local shell opens instead.
                        StartSshSessionFromBlock();
                    }
                }
            }
            else
            {
                CardTerminal.Visibility = Visibility.Collapsed;
                ColRightPanel.Width = new GridLength(0);
                ColSplitter.Width = new GridLength(0);
                RunnerSplitter.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            ThemedDialog.Show("Failed to launch Hub: " + ex.Message, "Launch Error", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            _isLoadingHub = false;
        }
    }

    private void ComboTargets_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingHub) return;
        if (_hub == null) return;
        var hasCredblock = _hub.Blocks.OfType<CredentialBlock>().Any();
        // The SSH session reconnects to the newly chosen target only when the hub has both a
        // credential block and an SSH terminal block.
        if (hasCredblock && ComboTargets.SelectedItem != null && _hub.Blocks.OfType<TerminalBlock>().FirstOrDefault()?.ShellType == "SSH")
        {
            StartSshSessionFromBlock();
        }
    }

    private void ApplyRuntimeCredential()
    {
        if (_credBlock == null) return;
        var selectedId = ComboRuntimeCredential.SelectedValue as string;
        // An empty selection skips the vault lookup entirely. A selected id with no matching entry
        // is logged as a warning and then handled like no selection.
        var match = string.IsNullOrEmpty(selectedId)
            ? null
            : SettingsManager.Current.HubCredentials.FirstOrDefault(c => c.Id == selectedId);
        if (!string.IsNullOrEmpty(selectedId) && match == null)
        {
            LogService.Instance.WriteLogAsync(
                $"CustomHubRunnerView.ApplyRuntimeCredential: selected Vault credential ID '{selectedId}' no longer exists. Falling back to the block's own username/placeholder.",
                LogLevel.WARNING, logToFile: false);
        }
        if (match != null)
        {
            _effectiveUsername = match.Username;
            // The vault stores the secret in encrypted form, so it is decrypted here and kept only
            // in memory for use in sessions and commands.
            _effectivePassword = SettingsManager.Unprotect(match.EncryptedPasswordOrKey);
            TxtCredentialSummary.Text = $"Using: {match.Name} ({match.Username})";
        }
        else
        {
            _effectiveUsername = _credBlock.Username;
            // Without a vault match, the block's placeholder text is used as the password as it
            // stands.
            _effectivePassword = _credBlock.PasswordPlaceholder;
            TxtCredentialSummary.Text = string.IsNullOrEmpty(_effectiveUsername)
                ? "No saved credential selected."
                : $"Using: {_effectiveUsername} (not saved in Vault)";
        }
    }

    /// <summary>
    /// This handler has no _isLoadingHub guard, so the selection set during LoadHub also applies
    /// the credential.
    /// </summary>
    private void ComboRuntimeCredential_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyRuntimeCredential();
    }
    private void InitializeTerminalControl()
    {
        // After the control is created, each later call disposes every existing session and
        // empties the list. Callers that then add a tab are therefore left with exactly one
        // session.
        if (_terminalControl == null)
        {
            _terminalControl = new UnifiedTerminalControl();
            _terminalControl.ShowHeaders = false;
            TerminalPlaceholder.Child = _terminalControl;
        }
        else
        {
            foreach (var session in _terminalControl.Sessions.ToList())
            {
                session.Dispose();
            }
            _terminalControl.Sessions.Clear();
        }
    }
    private void StartSshSessionFromBlock()
    {
        // An empty target or username means an SSH connection cannot be made, so a local shell tab
        // is opened instead.
        var target = ComboTargets.SelectedItem as string ?? "";
        var user = _effectiveUsername.Trim();
        var pass = _effectivePassword;
        if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(user))
        {
            _terminalControl?.AddLocalTab("Local Shell", autoRun: false);
            return;
        }
        AddSshTab(target, user, pass, null);
    }
    private void AddSshTab(string host, string user, string pass, string? autoRunCommand = null)
    {
        // InitializeTerminalControl first clears all other sessions, so a new SSH tab replaces
        // whatever was open.
        InitializeTerminalControl();
        if (_terminalControl == null) return;
        var ssh = new SshShell(host, user, pass);
        var session = new TerminalSession(ssh, false)
        {
            Title = $"SSH: {host}"
        };
        // The command is queued with a carriage return before the session is added, so it runs as
        // soon as the shell accepts input.
        if (!string.IsNullOrEmpty(autoRunCommand))
        {
            session.InjectInput(autoRunCommand + "\r");
        }
        _terminalControl.Sessions.Add(session);
        // The tab title has the form "SSH: host". BtnAction_Click compares against this exact text
        // to decide whether an existing session can be reused.
        _terminalControl.TabSessions.SelectedItem = session;
    }

    private void BtnAction_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is Button btn)) return;
        if (!(btn.Tag is ActionRunnerBlock actionBlock)) return;
        var cmd = actionBlock.Command;
        if (string.IsNullOrEmpty(cmd)) return;
        var target = ComboTargets.SelectedItem as string ?? "";
        var user = _effectiveUsername.Trim();
        var pass = _effectivePassword;
        // The password is registered with the log service before it is placed into the command
        // text.
        LogService.RegisterSensitiveValue(pass);
        if (_hub != null)
        {
            // Hub variables are replaced before the built-in tokens, so a variable named "target",
            // "user" or "password" takes the place of the matching built-in value.
            foreach (var variable in _hub.Blocks.OfType<VariableInputBlock>())
            {
                if (!string.IsNullOrEmpty(variable.VariableName))
                {
                    var varToken = "$" + variable.VariableName;
                    cmd = cmd.Replace(varToken, variable.DefaultValue ?? "");
                }
            }
        }
        // For example, "ping $target" with target "r1" becomes "ping r1". Tokens are matched as
        // exact text and are case-sensitive.
        cmd = cmd.Replace("$target", target).Replace("$user", user).Replace("$password", pass);
        if (actionBlock.ExecutionType == "Local")
        {
            if (_terminalControl == null)
            {
                InitializeTerminalControl();
            }
            // A local command always goes to the first session, which may be an SSH tab if one is
            // open. A local tab is created only when there are no sessions.
            var session = _terminalControl?.Sessions.FirstOrDefault();
            if (session == null)
            {
                session = _terminalControl?.AddLocalTab("Local Shell", autoRun: false);
            }
            if (session != null)
            {
                string exe = "";
                string args = "";
                var trimmed = cmd.Trim();
                // The program is separated from its arguments. A leading quoted path ends at the
                // next quote; otherwise the program ends at the first space. A quote that is never
                // closed leaves exe empty, and the command is then injected unchanged.
                if (trimmed.StartsWith("\""))
                {
                    var endQuote = trimmed.IndexOf("\"", 1);
                    if (endQuote > 0)
                    {
                        exe = trimmed.Substring(1, endQuote - 1);
                        args = trimmed.Substring(endQuote + 1).Trim();
                    }
                }
                else
                {
                    var spaceIdx = trimmed.IndexOf(" ");
                    if (spaceIdx > 0)
                    {
                        exe = trimmed.Substring(0, spaceIdx);
                        args = trimmed.Substring(spaceIdx + 1).Trim();
                    }
                    else
                    {
                        exe = trimmed;
                    }
                }
                exe = exe.Trim('"');
                if (!string.IsNullOrEmpty(exe))
                {
                    // Only commands whose program contains a path separator are rewritten; plain
                    // command names are injected exactly as written.
                    if (exe.Contains("\\") || exe.Contains("/"))
                    {
                        try
                        {
                            // A relative path is resolved against the process's current directory.
                            // If the file does not exist, or path handling throws, the original
                            // command is kept.
                            var fullExePath = System.IO.Path.GetFullPath(exe);
                            if (System.IO.File.Exists(fullExePath))
                            {
                                var exeDir = System.IO.Path.GetDirectoryName(fullExePath) ?? "";
                                var exeName = System.IO.Path.GetFileName(fullExePath);
                                if (!string.IsNullOrEmpty(exeDir) && System.IO.Directory.Exists(exeDir))
                                {
                                    // The command becomes PowerShell syntax that changes into the
                                    // program's folder and calls it by a relative path, with
                                    // single quotes doubled to escape them. For example,
                                    // "C:\T\a.exe" -x becomes cd 'C:\T'; & '.\a.exe' -x.
                                    cmd = $"cd '{exeDir.Replace("'", "''")}'; & '.\\{exeName.Replace("'", "''")}' {args}";
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                session.InjectInput(cmd + "\r");
            }
        }
        else if (actionBlock.ExecutionType == "SSH")
        {
            // SSH actions need both a target and a username; either check failing shows a dialog
            // and returns without touching the terminal.
            if (string.IsNullOrEmpty(target))
            {
                ThemedDialog.Show("SSH execution requires a target device selected in the target grid.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrEmpty(user))
            {
                ThemedDialog.Show("SSH execution requires credentials to connect.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var existingSession = _terminalControl?.Sessions.FirstOrDefault();
            // Only the first session is checked. If its title matches the target, the command goes
            // to that session; otherwise a new tab replaces all sessions and runs the command once
            // connected.
            if (existingSession != null && existingSession.Title == $"SSH: {target}")
            {
                existingSession.InjectInput(cmd + "\r");
            }
            else
            {
                AddSshTab(target, user, pass, cmd);
            }
        }
    }


    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        if (_terminalControl != null)
        {
            // The session list is copied before the loop because each session is disposed while
            // the list is being walked, and the list is cleared afterwards.
            foreach (var session in _terminalControl.Sessions.ToList())
            {
                session.Dispose();
            }
            _terminalControl.Sessions.Clear();
        }
        // The preview check uses the hub's own Id rather than the hubId argument given to LoadHub.
        if (_hub != null && _hub.Id == "temp_preview")
        {
            try
            {
                var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NetWorks", "Hubs");
                var tempPath = Path.Combine(appDataPath, "temp_preview.json");
                // The temporary preview file is removed on a best-effort basis; any file error is
                // ignored so that navigation still happens.
                if (File.Exists(tempPath)) 
                    File.Delete(tempPath);
            }
            catch { }
            if (MainViewModel.Instance != null)
            {
                // The view model's mode flags are switched before navigating, so the designer is
                // active when the designer view comes up.
                MainViewModel.Instance.IsCustomHubActive = false; 
                MainViewModel.Instance.IsHubDesignerActive = true; 
            }
            MainViewModel.Instance?.NavigateCommand.Execute("CustomHubDesigner");
            return;
        }
        MainViewModel.Instance?.NavigateCommand.Execute("Hubs");
    }

    private void BtnCloseHub_Click(object sender, RoutedEventArgs e)
    {
        if (_terminalControl != null)
        {
            foreach (var session in _terminalControl.Sessions.ToList())
            {
                session.Dispose();
            }
            _terminalControl.Sessions.Clear();
        }
        if (_hub != null)
        {
            // The hub's registry entry is keyed by the active adapter's name and the hub name, so
            // nothing is released when no adapter is active.
            var activeAdapter = IpEditorView.ActiveAdapter;
            if (activeAdapter != null)
            {
                HubSessionRegistry.Release(activeAdapter.Name, _hub.Name);
            }
        }
        if (MainViewModel.Instance != null)
        {
            MainViewModel.Instance.IsCustomHubActive = false; 
            MainViewModel.Instance.NavigateCommand.Execute("Hubs");
        }
    }

    private void BtnClearTerminal_Click(object sender, RoutedEventArgs e)
    {
        // The terminal is reset and then seeded with one new session of the block's shell type;
        // any other shell type leaves the terminal empty.
        InitializeTerminalControl();
        if (_hub != null)
        {
            var terminalBlock = _hub.Blocks.OfType<TerminalBlock>().FirstOrDefault();
            if (terminalBlock != null)
            {
                if (terminalBlock.ShellType == "PTY")
                {
                    _terminalControl?.AddLocalTab("Local Shell", autoRun: false);
                }
                else if (terminalBlock.ShellType == "SSH")
                {
                    StartSshSessionFromBlock();
                }
            }
        }
    }

    private void BtnTerminalSettings_Click(object sender, RoutedEventArgs e)
    {
        // The settings menu is placed against the settings button and does nothing until a
        // terminal control exists.
        _terminalControl?.ShowSettingsMenu(BtnTerminalSettings);
    }
}
