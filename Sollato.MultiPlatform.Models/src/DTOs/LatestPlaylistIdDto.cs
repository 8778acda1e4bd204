/*
 * Holds one playlist id string and has no behavior.
 */
namespace Sollato.MultiPlatform.Models.DTOs
{
    public class LatestPlaylistIdDto
    {
        public string PlaylistId { get; set; }
    }
}
