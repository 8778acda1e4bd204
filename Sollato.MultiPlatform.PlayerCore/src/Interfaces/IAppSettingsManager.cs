/*
 * Declares a lookup that returns a setting's string value by its name.
 */
namespace Sollato.MultiPlatform.PlayerCore.Interfaces
{
    public interface IAppSettingsManager
    {
        string GetSettings(string name);
    }
}
