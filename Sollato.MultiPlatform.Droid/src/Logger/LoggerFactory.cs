using Serilog;
using Sollato.MultiPlatform.Services;

namespace Sollato.MultiPlatform.Droid.Logger
{
    /// <summary>
    /// Builds the player's Serilog logger, enriched with the fields of KibanaLogRequest: the DUID
    /// and the application.
    /// </summary>
    public static class LoggerFactory
    {
        public static ILogger CreateSerilogConfiguration(bool useMacAddressAsDuid)
        {
            var duid = new HardwareIdentityManager().GetUniqueId(useMacAddressAsDuid);

            return new LoggerConfiguration()
                .MinimumLevel.Information()
                .Enrich.WithProperty("DUID", duid)
                .Enrich.WithProperty("Application", "android")
                .WriteTo.Console()
                .CreateLogger();
        }
    }
}
