/*
 * Loads and saves the ECS site list as JSON in ecs_sites.json beside the settings file. Passwords
 * arrive already protected by the caller. A missing or unreadable file reads as an empty list.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using NetWorks.Helpers;
using NetWorks.Models;

namespace NetWorks.Services
{
    public static class EcsSessionManager
    {
        /// <summary>The file read and written; by default ecs_sites.json in the app data folder.</summary>
        public static string SitesFile
        {
            get => _sitesFile ?? Path.Combine(SettingsManager.AppDataPath, "ecs_sites.json");
            set => _sitesFile = value;
        }
        private static string? _sitesFile;

        public static IEnumerable<EcsSite> LoadSites()
        {
            try
            {
                if (!File.Exists(SitesFile)) return new List<EcsSite>();
                return JsonSerializer.Deserialize<List<EcsSite>>(File.ReadAllText(SitesFile)) ?? new List<EcsSite>();
            }
            catch (System.Exception ex) when (ex is IOException || ex is JsonException || ex is System.UnauthorizedAccessException)
            {
                _ = LogService.Instance.WriteLogAsync($"EcsSessionManager.LoadSites: {ex.Message}", LogLevel.WARNING);
                return new List<EcsSite>();
            }
        }

        public static void SaveSites(List<EcsSite> sites)
        {
            var dir = Path.GetDirectoryName(SitesFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(SitesFile, JsonSerializer.Serialize(sites, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
