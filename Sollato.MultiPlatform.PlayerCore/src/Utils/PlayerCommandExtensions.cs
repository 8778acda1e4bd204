/*
 * Turns command names received as strings into PlayerCommandType values, returning null instead of
 * throwing when a name is unknown, so callers must check for null before acting on the result.
 */
using Sollato.MultiPlatform.Models.PlayerEntities;

namespace Sollato.MultiPlatform.PlayerCore.Utils
{
    public static class PlayerCommandExtensions
    {
        public static PlayerCommandType? ToPlayerCommandType(this string playerCommand)
        {
            // Matching is exact and case-sensitive, so "restart_player" or a name with extra
            // spaces matches no case; a null string also matches nothing and does not throw.
            switch (playerCommand)
            {
                case "RESTART_PLAYER":
                    return PlayerCommandType.RESTART_PLAYER;

                case "RESTART_PLAYLIST":
                    return PlayerCommandType.RESTART_PLAYLIST;

                case "RESTART_FACTORY":
                    return PlayerCommandType.RESTART_FACTORY;

                case "UPDATE_PLAYER":
                    return PlayerCommandType.UPDATE_PLAYER;

                case "DELETE_ALL_FILES":
                    return PlayerCommandType.DELETE_ALL_FILES;

                case "RESET_PLAYER":
                    return PlayerCommandType.RESET_PLAYER;

                case "UPDATE_CONFIG":
                    return PlayerCommandType.UPDATE_CONFIG;

            }

            // Reached for null, empty or any string not listed above.
            return null;
        }
    }
}
