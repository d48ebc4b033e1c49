/*
 * Finds and starts the external programs that support sessions hand off to: PuTTY for SSH, mstsc
 * for remote desktop, a VNC launcher, and a chosen or default web browser. Each launcher finds an
 * executable by checking fixed install paths, then the registry or the shell's https association,
 * and falls back to a bare program name where it has no path. A PuTTY password goes through a temp
 * file readable only by the current user, when the installed PuTTY is new enough; that file is
 * deleted shortly after launch. Browser launches go through DeElevatedLauncher and report whether
 * the engine accepts an --app= window. The names from GetInstalledBrowsers and
 * GetSystemDefaultBrowserName are the same strings LaunchBrowser matches on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NetWorks.Helpers;
using NetWorks.Views;

namespace NetWorks.Services
{
    public class ToolService
    {
        /// <summary>
        /// Arguments for AssocQueryString: no association flags, and AssocStrExecutable asks for
        /// the executable path registered for the association.
        /// </summary>
        private const uint AssocFNone = 0;
        private const uint AssocStrExecutable = 2;

        /// <summary>
        /// Returns the first candidate that exists, or null when none does; LaunchPuTTY treats null
        /// as PuTTY not installed. The Path.Combine entry resolves to the Program Files folder that
        /// matches the running process's bitness.
        /// </summary>
        public string GetPuTTYPath()
        {
            string[] candidates = new string[] {
                @"C:\Program Files\PuTTY\putty.exe",
                @"C:\Program Files (x86)\PuTTY\putty.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"PuTTY\putty.exe")
            };
            return candidates.FirstOrDefault(p => File.Exists(p));
        }

        public void LaunchPuTTY(string host, string username = null, string password = null, string keyFile = null)
        {
            string exe = GetPuTTYPath();
            if (exe == null)
            {
                throw new FileNotFoundException("PuTTY executable not found in standard locations.");
            }

            // Reads the file version of the putty.exe found: a major version above 0, or 0.76 and
            // later, is taken to accept -pwfile. If the version can't be read, the flag stays
            // false and the password goes on the command line.
            bool supportsPwFile = false;
            try
            {
                FileVersionInfo ver = FileVersionInfo.GetVersionInfo(exe);
                if (ver.FileMajorPart > 0 || (ver.FileMajorPart == 0 && ver.FileMinorPart >= 76))
                {
                    supportsPwFile = true;
                }
            }
            catch { }

            string pwFile = null;
            if (supportsPwFile && !string.IsNullOrEmpty(password))
            {
                try
                {
                    // GetTempFileName creates the file empty. The ACL is replaced before the
                    // password is written, so the password never sits in a file that carries the
                    // temp folder's inherited permissions.
                    pwFile = Path.GetTempFileName();
                    var fi = new FileInfo(pwFile);
                    var sec = fi.GetAccessControl();
                    // Protecting the DACL with preserveInheritance false drops every inherited
                    // entry, so only the explicit rules added below grant access.
                    sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                    var currentUser = System.Security.Principal.WindowsIdentity.GetCurrent().User;
                    if (currentUser != null)
                    {
                        sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                            currentUser, 
                            System.Security.AccessControl.FileSystemRights.FullControl,
                            System.Security.AccessControl.AccessControlType.Allow));
                        
                        // Also allow SYSTEM just in case
                        sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                            System.Security.AccessControl.FileSystemRights.FullControl,
                            System.Security.AccessControl.AccessControlType.Allow));
                    }
                    fi.SetAccessControl(sec);
                    File.WriteAllText(pwFile, password);
                }
                catch
                {
                    // If ACL lockdown fails, fall back to -pw for this launch
                    pwFile = null;
                }
            }

            // ArgumentList passes each item as its own argument and .NET does the quoting, so a
            // host, user name or password containing spaces or quotes stays a single argument.
            var startInfo = new ProcessStartInfo(exe)
            {
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add("-ssh");
            startInfo.ArgumentList.Add(!string.IsNullOrEmpty(username) ? $"{username}@{host}" : host);
            
            // -pwfile takes priority. -pw is used only when no password file was made, and no
            // password flag is sent when the password is empty.
            if (pwFile != null)
            {
                startInfo.ArgumentList.Add("-pwfile");
                startInfo.ArgumentList.Add(pwFile);
            }
            else if (!string.IsNullOrEmpty(password))
            {
                startInfo.ArgumentList.Add("-pw");
                startInfo.ArgumentList.Add(password);
            }
            // A key file path that doesn't exist is dropped silently rather than failing the
            // launch.
            if (!string.IsNullOrEmpty(keyFile) && File.Exists(keyFile))
            {
                startInfo.ArgumentList.Add("-i");
                startInfo.ArgumentList.Add(keyFile);
            }

            Process.Start(startInfo);

            // The password file is deleted on a background task two seconds after Process.Start
            // returns, whether or not PuTTY has read it by then. Errors during deletion are
            // ignored and the caller is not told.
            if (pwFile != null)
            {
                _ = Task.Run(async () => {
                    try
                    {
                        await Task.Delay(2000);
                        if (File.Exists(pwFile))
                        {
                            File.Delete(pwFile);
                        }
                    }
                    catch { }
                });
            }
        }

        /// <summary>
        /// Starts mstsc with "/v:" plus the host as a single argument; the host is passed as given.
        /// </summary>
        public void LaunchRDP(string host)
        {
            var startInfo = new ProcessStartInfo("mstsc")
            {
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add("/v:" + host);
            Process.Start(startInfo);
        }

        /// <summary>
        /// Passes the call straight to VncLauncher and returns its result unchanged; the port is a
        /// string that defaults to 5900.
        /// </summary>
        public bool LaunchVNC(string host, string port = "5900")
        {
            return VncLauncher.Launch(host, port);
        }

        /// <summary>
        /// Looks in two fixed install folders, then in the App Paths registration under HKLM and
        /// then HKCU, ignoring registry errors. It never returns empty: when nothing is found it
        /// returns the bare name msedge.exe, so the Edge branches of LaunchBrowser always have
        /// something to launch.
        /// </summary>
        private static string ResolveEdgeExe()
        {
            string[] candidates = {
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe"
            };
            foreach (var p in candidates)
            {
                if (File.Exists(p))
                {
                    return p;
                }
            }

            try
            {
                RegistryKey[] hives = { Registry.LocalMachine, Registry.CurrentUser };
                foreach (var hk in hives)
                {
                    using var appPaths = hk.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe");
                    if (appPaths?.GetValue(null) is string p && !string.IsNullOrEmpty(p) && File.Exists(p))
                    {
                        return p;
                    }
                }
            }
            catch {}

            return "msedge.exe";
        }

        // Opens a URL in the requested browser. With dedicatedWindow set, Edge
        // (also in IE mode, and Edge as the system default) opens it as a
        // standalone --app= window; other browsers get a plain window.
        // Returns whether the chosen engine supports a dedicated window, so the
        // caller can remember it per profile.
        public bool LaunchBrowser(string url, string browserName = "Default Browser", bool dedicatedWindow = false)
        {
            // A double quote in the URL is percent-encoded so it can't close the quotes that wrap
            // the URL in args.
            url = url?.Replace("\"", "%22");
            string exe = "";
            string args = $"\"{url}\"";
            bool engineSupportsDedicatedWindow = false;

            // A null, blank or "Default Browser" name selects the system default. Any other name
            // is lowercased and matched by substring in the branches below, so "Google Chrome"
            // hits "chrome" and "Internet Explorer (Mode)" hits "internet explorer".
            string browserKey = string.IsNullOrWhiteSpace(browserName) || browserName.Equals("Default Browser", StringComparison.OrdinalIgnoreCase) ? "system default" : browserName.ToLowerInvariant();

            if (browserKey == "system default")
            {
                try
                {
                    // AssocQueryString is called twice: first with no buffer, so it writes the
                    // needed length in characters into size, then with a buffer of that length.
                    // The trailing null is trimmed, and a path that doesn't exist is ignored,
                    // which leaves exe empty.
                    uint size = 0;
                    AssocQueryString(AssocFNone, AssocStrExecutable, "https", null, null, ref size);
                    if (size > 0)
                    {
                        var buffer = new char[size];
                        AssocQueryString(AssocFNone, AssocStrExecutable, "https", null, buffer, ref size);
                        string defaultExe = new string(buffer).TrimEnd('\0');
                        if (File.Exists(defaultExe))
                        {
                            exe = defaultExe;
                        }
                    }
                }
                catch {}

                if (string.IsNullOrEmpty(exe))
                {
                    exe = ResolveEdgeExe();
                }

                // Only an Edge default can host a dedicated window. A default of chrome.exe or
                // firefox.exe returns false and opens a plain window even when dedicatedWindow is
                // set.
                engineSupportsDedicatedWindow = Path.GetFileName(exe).Equals("msedge.exe", StringComparison.OrdinalIgnoreCase);
            }
            else if (browserKey.Contains("chrome"))
            {
                // Chrome, Firefox and Opera try their install paths and then fall back to the bare
                // program name. engineSupportsDedicatedWindow stays false for them, so
                // dedicatedWindow has no effect.
                exe = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
                if (!File.Exists(exe))
                {
                    exe = @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe";
                }
                if (!File.Exists(exe))
                {
                    exe = "chrome";
                }
            }
            else if (browserKey.Contains("firefox"))
            {
                exe = @"C:\Program Files\Mozilla Firefox\firefox.exe";
                if (!File.Exists(exe))
                {
                    exe = @"C:\Program Files (x86)\Mozilla Firefox\firefox.exe";
                }
                if (!File.Exists(exe))
                {
                    exe = "firefox";
                }
            }
            else if (browserKey.Contains("opera"))
            {
                exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Opera\launcher.exe");
                if (!File.Exists(exe))
                {
                    exe = "opera";
                }
            }
            else if (browserKey.Contains("ie mode") || browserKey.Contains("internet explorer"))
            {
                exe = ResolveEdgeExe();
                args = dedicatedWindow ? $"--ie-mode-test --app=\"{url}\"" : $"--ie-mode-test \"{url}\"";
                // Clearing the flag keeps the --app= step at the end from replacing args and
                // dropping --ie-mode-test.
                dedicatedWindow = false; // its standalone window comes from --app=, emitted above.
                engineSupportsDedicatedWindow = true;
            }
            else if (browserKey.Contains("edge"))
            {
                exe = ResolveEdgeExe();
                args = $"\"{url}\"";
                engineSupportsDedicatedWindow = true;
            }

            // exe is still empty only when the name matched no branch, for example "Safari"; then
            // nothing is launched and false is returned.
            if (string.IsNullOrEmpty(exe))
            {
                return false;
            }

            // Replaces the plain quoted URL with --app="url", which makes Edge open the page in a
            // standalone app window.
            if (dedicatedWindow && engineSupportsDedicatedWindow)
            {
                args = $"--app=\"{url}\"";
            }

            // A failed start throws with the executable path and the launcher's error text, so
            // callers see a failed launch as an exception rather than as a false return.
            if (!DeElevatedLauncher.TryLaunch(exe, args, null, out _, out string launchError))
            {
                throw new InvalidOperationException("Couldn't open the browser (" + exe + "): " + launchError);
            }
            // The return value reports what the engine can do, not whether a dedicated window was
            // asked for.
            return engineSupportsDedicatedWindow;
        }

        public List<string> GetInstalledBrowsers()
        {
            // "Default Browser" always comes first. Other names are added only when an executable
            // exists at a fixed path, and Edge also adds the IE-mode entry, since LaunchBrowser
            // runs that mode through msedge.exe.
            var browsers = new List<string> { "Default Browser" };

            if (File.Exists(@"C:\Program Files\Google\Chrome\Application\chrome.exe") ||
                File.Exists(@"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe"))
            {
                browsers.Add("Google Chrome");
            }

            if (File.Exists(@"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe") ||
                File.Exists(@"C:\Program Files\Microsoft\Edge\Application\msedge.exe"))
            {
                browsers.Add("Microsoft Edge");
                browsers.Add("Internet Explorer (Mode)");
            }

            if (File.Exists(@"C:\Program Files\Mozilla Firefox\firefox.exe") ||
                File.Exists(@"C:\Program Files (x86)\Mozilla Firefox\firefox.exe"))
            {
                browsers.Add("Mozilla Firefox");
            }

            if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Opera\launcher.exe")) ||
                File.Exists(@"C:\Program Files\Opera\launcher.exe"))
            {
                browsers.Add("Opera");
            }

            return browsers.Distinct().ToList();
        }

        /// <summary>
        /// Maps the executable registered for https to one of the names GetInstalledBrowsers
        /// offers.
        /// </summary>
        public string GetSystemDefaultBrowserName()
        {
            try
            {
                // The same two-call size query that LaunchBrowser uses.
                uint size = 0;
                AssocQueryString(AssocFNone, AssocStrExecutable, "https", null, null, ref size);
                if (size > 0)
                {
                    var buffer = new char[size];
                    AssocQueryString(AssocFNone, AssocStrExecutable, "https", null, buffer, ref size);
                    string exePath = new string(buffer).TrimEnd('\0');

                    // The tests run in order, case-insensitively, on the full path. A path that
                    // matches none of the names does not return here; it falls through to the
                    // registry check below.
                    if (exePath.Contains("chrome", StringComparison.OrdinalIgnoreCase)) return "Google Chrome";
                    if (exePath.Contains("firefox", StringComparison.OrdinalIgnoreCase)) return "Mozilla Firefox";
                    if (exePath.Contains("msedge", StringComparison.OrdinalIgnoreCase) || exePath.Contains("edge", StringComparison.OrdinalIgnoreCase)) return "Microsoft Edge";
                    if (exePath.Contains("opera", StringComparison.OrdinalIgnoreCase)) return "Opera";
                    if (exePath.Contains("iexplore", StringComparison.OrdinalIgnoreCase)) return "Internet Explorer (Mode)";
                }

                // Fallback to registry if AssocQueryString fails or is unclear
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice"))
                {
                    if (key != null)
                    {
                        // Only Chrome, Firefox and Edge ProgIds are recognised. Anything else, a
                        // missing UserChoice key, or any exception leads to "Default Browser".
                        string progId = key.GetValue("ProgId")?.ToString() ?? "";
                        if (progId.Contains("Chrome", StringComparison.OrdinalIgnoreCase)) return "Google Chrome";
                        if (progId.Contains("Firefox", StringComparison.OrdinalIgnoreCase)) return "Mozilla Firefox";
                        if (progId.Contains("MSEdge", StringComparison.OrdinalIgnoreCase) || progId.Contains("Edge", StringComparison.OrdinalIgnoreCase)) return "Microsoft Edge";
                    }
                }
            }
            catch { }

            return "Default Browser";
        }

        /// <summary>
        /// DefaultDllImportSearchPaths limits the loading of Shlwapi.dll to the System32 folder
        /// instead of the normal DLL search order.
        /// </summary>
        [DllImport("Shlwapi.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern uint AssocQueryString(uint flags, uint str, string pszAssoc, string pszExtra, [Out] char[] pszOut, ref uint pcchOut);

        /// <summary>
        /// Returns true only when the file's owner SID equals the current user, the built-in
        /// Administrators group, or the fixed SID held in trustedInstaller. A null owner or user
        /// SID, or a listed exception while reading the ACL, gives false.
        /// </summary>
        public static bool IsFileOwnershipSafe(string path)
        {
            try
            {
                var owner = (System.Security.Principal.SecurityIdentifier)new FileInfo(path).GetAccessControl().GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
                if (owner == null)
                {
                    return false;
                }

                var currentUser = System.Security.Principal.WindowsIdentity.GetCurrent().User;
                if (currentUser == null)
                {
                    return false;
                }

                var administrators = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
                var trustedInstaller = new System.Security.Principal.SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
                return owner.Equals(currentUser) || owner.Equals(administrators) || owner.Equals(trustedInstaller);
            }
            catch (Exception ex) when (
                ex is UnauthorizedAccessException ||
                ex is PlatformNotSupportedException ||
                ex is IOException ||
                ex is ArgumentException)
            {
                LogService.Instance.WriteLogAsync("ToolService.IsFileOwnershipSafe: couldn't determine ownership of '" + path + "', treating as unsafe: " + ex.Message, LogLevel.WARNING);
                return false;
            }
        }

        /// <summary>
        /// Starts the program through the shell on a pool thread. Start errors are swallowed, so
        /// the returned task completes normally whether or not the program started.
        /// </summary>
        public async Task RunProcessAsync(string fileName, string arguments, string id)
        {
            await Task.Run(() =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = fileName,
                        Arguments = arguments,
                        UseShellExecute = true
                    });
                }
                catch (Exception)
                {
                }
            });
        }

        private static readonly char[] LineSeparators = new[] { '\r', '\n' };
    }
}
