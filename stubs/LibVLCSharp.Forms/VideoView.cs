// Stand-in for the LibVLCSharp.Forms package (not served here): the Xamarin.Forms view that shows
// a LibVLCSharp media player, with only its bindable MediaPlayer property.
using LibVLCSharp.Shared;
using Xamarin.Forms;

namespace LibVLCSharp.Forms.Shared
{
    /// <summary>
    /// Shows the video of the bound MediaPlayer.
    /// </summary>
    public class VideoView : View
    {
        public static readonly BindableProperty MediaPlayerProperty =
            BindableProperty.Create(nameof(MediaPlayer), typeof(MediaPlayer), typeof(VideoView));

        public MediaPlayer MediaPlayer
        {
            get => (MediaPlayer)GetValue(MediaPlayerProperty);
            set => SetValue(MediaPlayerProperty, value);
        }
    }
}
