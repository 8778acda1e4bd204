// Stand-in for the LibVLCSharp.Forms package (not served here): the Xamarin.Forms view that shows
// a LibVLCSharp media player, with only its bindable MediaPlayer property. As the real view hands
// the player its native surface, this one hands it a surface in memory.
using System;
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;
using Xamarin.Forms;

namespace LibVLCSharp.Forms.Shared
{
    /// <summary>
    /// Shows the video of the bound MediaPlayer.
    /// </summary>
    public class VideoView : View
    {
        private const uint SurfaceWidth = 320;
        private const uint SurfaceHeight = 180;

        public static readonly BindableProperty MediaPlayerProperty =
            BindableProperty.Create(nameof(MediaPlayer), typeof(MediaPlayer), typeof(VideoView), propertyChanged: OnMediaPlayerChanged);

        private static readonly IntPtr _surface = Marshal.AllocHGlobal((int)(SurfaceWidth * SurfaceHeight * 4));
        private static readonly MediaPlayer.LibVLCVideoLockCb _lock = (opaque, planes) =>
        {
            Marshal.WriteIntPtr(planes, _surface);
            return IntPtr.Zero;
        };
        private static readonly MediaPlayer.LibVLCVideoUnlockCb _unlock = (opaque, picture, planes) => { };
        private static readonly MediaPlayer.LibVLCVideoDisplayCb _display = (opaque, picture) => { };

        public MediaPlayer MediaPlayer
        {
            get => (MediaPlayer)GetValue(MediaPlayerProperty);
            set => SetValue(MediaPlayerProperty, value);
        }

        private static void OnMediaPlayerChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (newValue is MediaPlayer mediaPlayer)
            {
                mediaPlayer.SetVideoFormat("RV32", SurfaceWidth, SurfaceHeight, SurfaceWidth * 4);
                mediaPlayer.SetVideoCallbacks(_lock, _unlock, _display);
            }
        }
    }
}
