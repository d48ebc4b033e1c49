/*
 * Builds the hub list: the fixed system hubs (installed when their id is in
 * AppSettings.InstalledHubIds) followed by one entry per saved custom hub file <Id>.json in the
 * Hubs folder. A custom hub's Id is its file name, so launch, edit and delete all find the same
 * file; files that fail HubSchemaValidator and the designer's temp_preview.json are left out.
 * Custom hubs and the premium system hubs need Pro; EnsureLaunchAllowed applies that gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NetWorks.Helpers;
using NetWorks.Models;

namespace NetWorks.Services
{
    public class HubRegistryService
    {
        /// <summary>%AppData%\NetWorks\Hubs, where the designer saves custom hubs.</summary>
        public static string DefaultHubsFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NetWorks", "Hubs");

        private readonly string _hubsFolder;

        public HubRegistryService(string? hubsFolder = null)
        {
            _hubsFolder = hubsFolder ?? DefaultHubsFolder;
        }

        /// <summary>
        /// The names of PowerStore, Synergy and Unity must stay as they are: those views release
        /// their adapter claim under these literal names. ECS has no known service address, so it
        /// configures no adapter.
        /// </summary>
        private static IEnumerable<HubDefinition> SystemHubs() => new[]
        {
            new HubDefinition { Id = "dell.ecs", Name = "ECS Hub" },
            new HubDefinition { Id = "dell.unity", Name = "Unity Hub", ServiceIp = "128.221.1.249/24" },
            new HubDefinition { Id = "dell.powerstore", Name = "PowerStore Hub", ServiceIp = "128.221.1.249/24" },
            new HubDefinition { Id = "dell.powermax", Name = "PowerMax Hub", IsProRequired = true },
            new HubDefinition { Id = "hpe.xp", Name = "HPE XP Hub", IsProRequired = true },
            new HubDefinition { Id = "hpe.synergy", Name = "HPE Synergy Hub", ServiceIp = "192.168.10.2/24" },
            new HubDefinition { Id = "dell.sanitization", Name = "Sanitization Hub", IsProRequired = true },
            new HubDefinition { Id = "multi.hpcai", Name = "HPC / AI Hub", IsProRequired = true },
        };

        public IEnumerable<HubDefinition> GetAllHubs()
        {
            var installed = SettingsManager.Current.InstalledHubIds;
            var hubs = new List<HubDefinition>();
            foreach (var hub in SystemHubs())
            {
                hub.IsSystemHub = true;
                hub.IsInstalled = installed.Contains(hub.Id);
                hubs.Add(hub);
            }
            hubs.AddRange(GetCustomHubs().OrderBy(h => h.Name, StringComparer.OrdinalIgnoreCase));
            return hubs;
        }

        public HubDefinition? GetHub(string hubId) => GetAllHubs().FirstOrDefault(h => h.Id == hubId);

        /// <summary>
        /// The launch gate of the hub list, for every other way into a hub: an id that is not
        /// listed counts as a custom hub, so it needs Pro too. Shows the upgrade prompt on refusal.
        /// </summary>
        public static bool EnsureLaunchAllowed(string hubId)
        {
            var hub = new HubRegistryService().GetHub(hubId);
            bool proRequired = hub?.IsProRequired ?? true;
            bool freePreview = hub?.AllowFreePreview ?? false;
            if (!LicenseManager.IsPro && proRequired && !freePreview)
            {
                LicenseManager.ShowUpgradePrompt("Premium & Custom Service Hubs");
                return false;
            }
            return true;
        }

        private IEnumerable<HubDefinition> GetCustomHubs()
        {
            if (!Directory.Exists(_hubsFolder)) yield break;
            foreach (var file in Directory.GetFiles(_hubsFolder, "*.json"))
            {
                var id = Path.GetFileNameWithoutExtension(file);
                if (id == "temp_preview") continue;
                CustomHub? parsed;
                try
                {
                    var result = HubSchemaValidator.ValidateAndParse(File.ReadAllText(file));
                    parsed = result.success ? result.parsedHub : null;
                }
                catch (IOException) { parsed = null; }
                catch (UnauthorizedAccessException) { parsed = null; }
                if (parsed == null) continue;
                yield return new HubDefinition
                {
                    Id = id,
                    Name = parsed.Name,
                    IsProRequired = true,
                    IsSystemHub = false,
                    IsInstalled = true,
                };
            }
        }
    }
}
