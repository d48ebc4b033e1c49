/*
 * Holds one saved network profile that System.Text.Json reads and writes, using the current key
 * names on write while still accepting older keys and an older secondary-address layout on read.
 * Addresses, mask and secondary addresses live in ordinary properties, and the legacy-named and
 * raw properties only funnel incoming JSON into them. Login credentials are resolved on demand by
 * GetEffectiveCredentials, which prefers a shared vault entry in SettingsManager.Current and
 * otherwise decrypts the profile's own fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using NetWorks.Models;
using NetWorks.Helpers;

namespace NetWorks.Services
{
    public class PresetItem
    {
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("IP")]
        public string IpAddress { get; set; } = string.Empty;

        /// <summary>
        /// Setting this from an older "IpAddress" key writes straight into IpAddress, so either key
        /// loads the same value; if a file has both, the one read last wins.
        /// </summary>
        [JsonInclude]
        [JsonPropertyName("IpAddress")]
        public string IpAddressLegacy { private get => IpAddress; set => IpAddress = value; }

        [JsonPropertyName("Subnet")]
        public string SubnetMask { get; set; } = string.Empty;

        /// <summary>
        /// Works the same way as IpAddressLegacy, mapping the older "SubnetMask" key onto
        /// SubnetMask.
        /// </summary>
        [JsonInclude]
        [JsonPropertyName("SubnetMask")]
        public string SubnetMaskLegacy { private get => SubnetMask; set => SubnetMask = value; }
        public string Gateway { get; set; } = string.Empty;
        public string Target { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string Browser { get; set; } = string.Empty;
        public string VaultCredentialId { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string EncryptedPassword { get; set; } = string.Empty;
        public string PrivateKeyFile { get; set; } = string.Empty;

        // Returns effective (username, plaintextPassword) from either the Vault or legacy fields
        public (string Username, string Password) GetEffectiveCredentials()
        {
            // 1. If referencing new Vault credential, fetch from global HubCredential store
            if (!string.IsNullOrEmpty(VaultCredentialId))
            {
                // A VaultCredentialId that matches no stored credential is not an error: a warning
                // is logged and the profile's own Username and EncryptedPassword are used instead.
                var vaultCred = SettingsManager.Current.HubCredentials.FirstOrDefault(c => c.Id == VaultCredentialId);
                if (vaultCred != null)
                {
                    string pass = "";
                    // Once a vault entry is found, its username is always returned, even when its
                    // secret is empty or fails to decrypt; the password is then empty and the
                    // profile's own fields are not consulted.
                    if (!string.IsNullOrEmpty(vaultCred.EncryptedPasswordOrKey)) {
                        try {
                            pass = SettingsManager.Unprotect(vaultCred.EncryptedPasswordOrKey);
                        } catch (Exception ex) {
                            // The log write is started without awaiting it, so the credential
                            // lookup does not wait on logging.
                            _ = LogService.Instance.WriteLogAsync($"PresetService.GetEffectiveCredentials: failed to decrypt Vault credential '{vaultCred.Name}' for preset '{Name}': {ex.Message}", LogLevel.ERROR);
                        }
                    }
                    return (vaultCred.Username, pass);
                }
                else
                {
                    _ = LogService.Instance.WriteLogAsync($"PresetService.GetEffectiveCredentials: preset '{Name}' references Vault credential ID '{VaultCredentialId}', which no longer exists. Falling back to legacy fields.", LogLevel.WARNING);
                }
            }

            // 2. Fallback to legacy fields (Backward compatibility)
            string legacyPass = "";
            // An empty or undecryptable EncryptedPassword yields an empty password, so callers get
            // a pair of strings rather than an exception.
            if (!string.IsNullOrEmpty(EncryptedPassword)) {
                try {
                    legacyPass = SettingsManager.Unprotect(EncryptedPassword);
                } catch (Exception ex) {
                    _ = LogService.Instance.WriteLogAsync($"PresetService.GetEffectiveCredentials: failed to decrypt legacy password for preset '{Name}': {ex.Message}", LogLevel.ERROR);
                }
            }
            return (Username, legacyPass);
        }
        /// <summary>
        /// Excluded from JSON; SecondaryIpsRaw carries it under "SecondaryIPs" and writes it out as
        /// a plain string array.
        /// </summary>
        [JsonIgnore]
        public List<string> SecondaryIps { get; set; } = new List<string>();
        
        [JsonInclude]
        [JsonPropertyName("SecondaryIPs")]
        public object? SecondaryIpsRaw {
            get => SecondaryIps;
            set {
                if (value is System.Text.Json.JsonElement element) {
                    if (element.ValueKind == System.Text.Json.JsonValueKind.Array) {
                        var list = new List<string>();
                        foreach (var item in element.EnumerateArray()) {
                            if (item.ValueKind == System.Text.Json.JsonValueKind.String) {
                                var s = item.GetString() ?? "";
                                if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
                            } else if (item.ValueKind == System.Text.Json.JsonValueKind.Object) {
                                string ip = "";
                                string sub = "";
                                if (item.TryGetProperty("IP", out var ipEl)) ip = ipEl.GetString() ?? "";
                                if (item.TryGetProperty("Subnet", out var subEl)) sub = subEl.GetString() ?? "";
                                if (!string.IsNullOrWhiteSpace(ip)) {
                                    list.Add(string.IsNullOrWhiteSpace(sub) ? ip : $"{ip}/{sub}");
                                }
                            }
                        }
                        SecondaryIps = list;
                    }
                }
            }
        }
        
        public string PresetType { get; set; } = "Custom";
        public bool IsDefault { get; set; } = false;
        public string Group { get; set; } = "";
        public string SeparatorTitle { get; set; } = "";
        public bool ShowInTrayQuickPresets { get; set; } = false;
        public string NoteAlertLevel { get; set; } = "Standard";
        /// <summary>
        /// Null when the saved profile has no bindings, unlike SecondaryIps, which starts as an
        /// empty list.
        /// </summary>
        public List<NicBindingInfo>? NicBindings { get; set; }

        public string ExpectedPromptPattern { get; set; } = string.Empty;

        public string LineEditingMode { get; set; } = "Standard";
        public string TermType { get; set; } = "xterm-256color";

        public bool IsSeparator { get; set; } = false;

        public bool IsNavigationLink { get; set; } = false;
        [JsonPropertyName("DNS")]
        public string Dns { get; set; } = string.Empty;
    }
}
