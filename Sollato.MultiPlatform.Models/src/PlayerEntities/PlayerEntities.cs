/*
 * Declares enums for commands a player can be sent, kinds of filler content and kinds of creative
 * media; values number from zero in declared order.
 */
namespace Sollato.MultiPlatform.Models.PlayerEntities
{
    public enum PlayerCommandType
    {
        RESTART_PLAYER, RESTART_PLAYLIST, RESTART_FACTORY, UPDATE_PLAYER, DELETE_ALL_FILES, RESET_PLAYER, UPDATE_CONFIG, Screenshot
    }

    public enum FillerType
    {
        ExternalCampaign,
        Info,
        Fallback,
        StaticFallback
    }

    public enum CreativeType
    {
        Image,
        Video,
        Html,
        URL,
        VAST
    }
}
