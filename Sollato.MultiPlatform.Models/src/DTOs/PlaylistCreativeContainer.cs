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
        /// How long the creative plays in the playlist; it means nothing for the creative alone.
        /// </summary>
        public double Length { get; set; }
    }
}
