namespace Sollato.MultiPlatform.Models.PlayerEntities
{
    public enum PlayerCommandType
    {
        /// <summary>
        /// If values are sent as numbers, their order fixes their meaning, so add new values at the
        /// end.
        /// </summary>
        RestartPlayer, RestartPlaylist, RestartFactory, UpdatePlayer, DeleteAllFiles, UpdateConfig, ResetPlayer
    }

    public enum FillerType
    {
        /// <summary>
        /// Order matters if values are sent as numbers, so add new kinds at the end.
        /// </summary>
        ExternalCampaign,
        Info,
        Fallback,
        StaticFallback
    }

    public enum CreativeType
    {
        /// <summary>
        /// Numeric values follow this order, so reordering changes stored or sent values.
        /// </summary>
        Image,
        Video,
        Html5,
        URL
    }
}
