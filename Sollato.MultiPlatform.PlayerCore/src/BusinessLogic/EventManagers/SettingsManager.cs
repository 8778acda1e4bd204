/*
 * Loads and saves player settings as JSON in settings.json under the local storage path, through
 * the injected file-system abstraction. Reading writes default settings to the file and returns
 * them when the file is missing or reads back as null. Writing replaces the whole file with the
 * given settings.
 */
using System.Threading.Tasks;
using Sollato.MultiPlatform.Models.PlayerEntities;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Microsoft.Extensions.Logging;

namespace Sollato.MultiPlatform.PlayerCore.BusinessLogic.EventManagers
{
    public class SettingsManager : ISettingsManager
    {
        private readonly ILocalFileSystem _localFileSystem;
        private readonly ILogger<SettingsManager> _logger;

        public SettingsManager(ILocalFileSystem localFileSystem, ILogger<SettingsManager> logger)
        {
            _localFileSystem = localFileSystem;
            _logger = logger;
        }

        public async Task<PlayerSettings> GetPlayerSettingsAsync()
        {
            var settingsFile = _localFileSystem.LocalFileStoragePath + "/settings.json";
            var defaultSettings = new PlayerSettings();

            if (!_localFileSystem.CheckIfFileExists(settingsFile))
            {
                await _localFileSystem.OverwriteJsonAsync<PlayerSettings>(settingsFile, defaultSettings);

                return new PlayerSettings();
            }

            var savedSettings = await _localFileSystem.ReadJsonAsync<PlayerSettings>(settingsFile);
            if (savedSettings != null)
            {
                return savedSettings;
            }

            // Reached when the file exists but reads back as null; the file is overwritten with
            // defaults so the next read finds a stored object.
            await _localFileSystem.OverwriteJsonAsync<PlayerSettings>(settingsFile, defaultSettings);

            return defaultSettings;
        }

        public async Task SetPlayerSettingsAsync(PlayerSettings settings)
        {
            var settingsFile = _localFileSystem.LocalFileStoragePath + "/settings.json";

            await _localFileSystem.OverwriteJsonAsync<PlayerSettings>(settingsFile, settings);

            // Only CurrentPlayIndex is logged, although the whole settings object was written.
            _logger.LogDebug($"Updated the currentPlayIndex to {settings.CurrentPlayIndex}");
        }
    }
}
