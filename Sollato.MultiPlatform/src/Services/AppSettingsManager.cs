using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Sollato.MultiPlatform.PlayerCore.Interfaces;

namespace Sollato.MultiPlatform.Services
{
    /// <summary>
    /// Reads the player's settings from appsettings.json, embedded in this assembly.
    /// </summary>
    public class AppSettingsManager : IAppSettingsManager
    {
        private readonly JObject _settings;

        public AppSettingsManager()
        {
            var assembly = typeof(AppSettingsManager).GetTypeInfo().Assembly;
            var resourceName = assembly.GetManifestResourceNames().First(name => name.EndsWith("appsettings.json"));
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
            {
                _settings = JObject.Parse(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// The value of the named setting, or null when there is none.
        /// </summary>
        public string GetSettings(string name)
        {
            return _settings[name]?.ToString();
        }
    }
}
