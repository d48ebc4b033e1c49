/*
 * Tests of the hubs area's logic: custom hub JSON through HubSchemaValidator, the hub registry
 * with a temporary Hubs folder, the vault PIN, adapter claims and the ECS site store.
 */
using System.IO;
using System.Linq;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;
using Xunit;

namespace NetWorks.Tests
{
    /// <summary>
    /// The registry and ECS tests each work in a fresh temp folder and delete it in finally. The
    /// other tests change process-wide state through SettingsManager.Current, HubSessionRegistry
    /// and EcsSessionManager.SitesFile.
    /// </summary>
    public class HubsTests
    {
        /// <summary>
        /// The hub JSON has six blocks: Header, TargetGrid, Credential, VariableInput, ActionRunner
        /// and Terminal. Its Id is empty. The refusal cases below build their input from this text
        /// by string replacement, so its exact spacing and quoting must stay as written.
        /// </summary>
        private const string GoodHub = @"{
  ""Id"": """",
  ""Name"": ""Lab Switches"",
  ""IconKind"": ""Console"",
  ""Blocks"": [
    { ""$type"": ""Header"", ""Title"": ""Lab Switches"" },
    { ""$type"": ""TargetGrid"", ""Targets"": ""127.0.0.1, 127.0.0.2"" },
    { ""$type"": ""Credential"", ""Username"": ""admin"", ""PasswordPlaceholder"": """" },
    { ""$type"": ""VariableInput"", ""VariableName"": ""vlan"", ""DefaultValue"": ""10"" },
    { ""$type"": ""ActionRunner"", ""ButtonLabel"": ""Show VLAN"", ""Command"": ""show vlan $vlan"", ""ExecutionType"": ""SSH"" },
    { ""$type"": ""Terminal"", ""ShellType"": ""SSH"" },
  ]
}";

        [Fact]
        public void Validator_ParsesGoodHubWithEveryBlockKind()
        {
            var (ok, message, hub) = HubSchemaValidator.ValidateAndParse(GoodHub);

            Assert.True(ok, message);
            // The JSON carries an empty Id, so a non-blank Id here shows that ValidateAndParse
            // fills one in.
            Assert.False(string.IsNullOrWhiteSpace(hub.Id));
            Assert.Equal(6, hub.Blocks.Count);
            Assert.Equal("show vlan $vlan", hub.Blocks.OfType<ActionRunnerBlock>().Single().Command);
            Assert.Equal("127.0.0.1, 127.0.0.2", hub.Blocks.OfType<TargetGridBlock>().Single().Targets);
            Assert.Equal("SSH", hub.Blocks.OfType<TerminalBlock>().Single().ShellType);
        }

        [Theory]
        [InlineData("too long name", "exceeds the limit of 60")]
        [InlineData("no header", "At least one Header Block")]
        [InlineData("bad json", "JSON Parsing Error")]
        public void Validator_RefusesBadHubs(string kind, string expected)
        {
            // Each case breaks one rule: a 61-character name against the limit of 60, the Header
            // block removed, or a block with no $type. If GoodHub's text changes, the Replace
            // calls quietly match nothing and these cases stop testing what they name.
            var json = kind switch
            {
                "too long name" => GoodHub.Replace("\"Name\": \"Lab Switches\"", "\"Name\": \"" + new string('x', 61) + "\""),
                "no header" => GoodHub.Replace("{ \"$type\": \"Header\", \"Title\": \"Lab Switches\" },", ""),
                _ => "{ \"Name\": \"x\", \"Blocks\": [ { \"Title\": \"no type\" } ] }",
            };

            var (ok, message, hub) = HubSchemaValidator.ValidateAndParse(json);

            Assert.False(ok);
            // On refusal the parsed hub is null, so a caller must check ok before using it.
            Assert.Null(hub);
            Assert.Contains(expected, message);
        }

        [Fact]
        public void Registry_ListsSystemHubsAndSavedCustomHubsBehindPro()
        {
            var folder = Directory.CreateTempSubdirectory("nw-hubs-").FullName;
            try
            {
                File.WriteAllText(Path.Combine(folder, "lab.json"), GoodHub);
                // temp_preview.json and the unparsable broken.json sit next to lab.json. The
                // single custom hub asserted below shows that neither of them is listed.
                File.WriteAllText(Path.Combine(folder, "temp_preview.json"), GoodHub);
                File.WriteAllText(Path.Combine(folder, "broken.json"), "{ not json");

                var hubs = new HubRegistryService(folder).GetAllHubs().ToList();

                var custom = Assert.Single(hubs, h => !h.IsSystemHub);
                // The custom hub's Id is "lab", the file name without .json, not the empty Id
                // inside its JSON.
                Assert.Equal("lab", custom.Id);
                Assert.Equal("Lab Switches", custom.Name);
                Assert.True(custom.IsProRequired && custom.IsInstalled && !custom.AllowFreePreview);
                Assert.Contains(hubs, h => h.Id == "dell.powerstore" && h.Name == "PowerStore Hub");
                Assert.Contains(hubs, h => h.Id == "hpe.synergy" && h.Name == "HPE Synergy Hub");
                // Eight built-in hubs are listed alongside the one custom hub, and the two hubs
                // checked above are among them.
                Assert.Equal(8, hubs.Count(h => h.IsSystemHub));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void VaultPin_SetVerifyLockoutAndWipe()
        {
            // This works on the shared SettingsManager.Current, so the PIN and lockout set here
            // last until the wipe at the end of the test.
            VaultPinService.SetPin("4821");
            Assert.True(VaultPinService.HasPin());
            // The settings hold something other than the PIN text itself.
            Assert.NotEqual("4821", SettingsManager.Current.VaultPinHash);
            Assert.True(VaultPinService.VerifyPin("4821"));
            Assert.False(VaultPinService.VerifyPin("0000"));

            // Each wrong entry returns false. After MaxFailedTries more of them,
            // GetLockoutRemaining reports a lockout.
            for (int i = 0; i < VaultPinService.MaxFailedTries; i++)
            {
                Assert.False(VaultPinService.VerifyPin("9999"));
            }
            Assert.NotNull(VaultPinService.GetLockoutRemaining());
            // During the lockout even the correct PIN is refused.
            Assert.False(VaultPinService.VerifyPin("4821"));

            SettingsManager.Current.HubCredentials.Add(new HubCredential { Name = "lab", Username = "admin" });
            // The wipe removes stored hub credentials as well as the PIN, and it clears the
            // lockout.
            VaultPinService.WipeVaultAndPin();

            Assert.False(VaultPinService.HasPin());
            Assert.Empty(SettingsManager.Current.HubCredentials);
            Assert.Null(VaultPinService.GetLockoutRemaining());
        }

        [Fact]
        public void PowerMaxArray_SavedIsReadBackOnLoad()
        {
            SettingsManager.Current.CustomPowerMaxProfiles.Add(new CustomPowerMaxProfile { Name = "lab-array", TargetIp = "127.0.0.5" });
            // The test relies on Save followed by Flush having written the profile before Load
            // reads the settings again. The match below therefore comes from the reloaded
            // settings.
            SettingsManager.Save();
            SettingsManager.Flush();
            SettingsManager.Load();

            var saved = Assert.Single(SettingsManager.Current.CustomPowerMaxProfiles, p => p.Name == "lab-array");
            Assert.Equal("127.0.0.5", saved.TargetIp);
        }

        [Fact]
        public void SessionRegistry_AnotherHubCannotReleaseAClaim()
        {
            HubSessionRegistry.Claim("test-nic-0", "PowerStore Hub");

            // A release by a hub that does not hold the claim leaves the claim with its holder.
            HubSessionRegistry.Release("test-nic-0", "HPE Synergy Hub");
            Assert.Equal("PowerStore Hub", HubSessionRegistry.HolderOf("test-nic-0"));

            HubSessionRegistry.Release("test-nic-0", "PowerStore Hub");
            // A release by the holder frees the key, and HolderOf then returns null.
            Assert.Null(HubSessionRegistry.HolderOf("test-nic-0"));
        }

        [Fact]
        public void EcsSites_RoundTripThroughTheSitesFile()
        {
            var folder = Directory.CreateTempSubdirectory("nw-ecs-").FullName;
            // SitesFile is static, so the old path is kept here and put back in finally for the
            // other tests.
            var previous = EcsSessionManager.SitesFile;
            try
            {
                EcsSessionManager.SitesFile = Path.Combine(folder, "ecs_sites.json");
                // With no file at the new path, LoadSites gives an empty list rather than failing.
                Assert.Empty(EcsSessionManager.LoadSites());

                EcsSessionManager.SaveSites(new() { new EcsSite { Name = "Lab", TargetIp = "127.0.0.1", Username = "admin", EncryptedPassword = "x" } });

                var site = Assert.Single(EcsSessionManager.LoadSites());
                // EncryptedPassword is written and read back exactly as given, "x" in and "x" out.
                Assert.Equal(("Lab", "127.0.0.1", "admin", "x"), (site.Name, site.TargetIp, site.Username, site.EncryptedPassword));
            }
            finally
            {
                EcsSessionManager.SitesFile = previous;
                Directory.Delete(folder, true);
            }
        }
    }
}
