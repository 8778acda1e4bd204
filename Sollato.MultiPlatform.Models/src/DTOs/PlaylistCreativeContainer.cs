namespace Sollato.MultiPlatform.Models.DTOs
{
    /// <summary>
    /// Light view of a creative with its id, name and play length.
    /// </summary>
    public class PlaylistCreativeContainer
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Creative Playing Length, on Ther Playlist and in Creative useless
        /// </summary>
        public double Length { get; set; }
    }
}
