/*
 * Wraps one LibVLC instance and its MediaPlayer for the page. OnAppearing must run first: until
 * then MediaPlayer is null, and every playback call throws NullReferenceException.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using LibVLCSharp.Shared;

namespace Sollato.MultiPlatform
{
    /// <summary>
    /// The page's video player: plays videos and images from a local path or a URL through LibVLC.
    /// </summary>
    public class CreativePlayerViewModel : INotifyPropertyChanged
    {
        private LibVLC _libVlc;
        private MediaPlayer _mediaPlayer;

        public event PropertyChangedEventHandler PropertyChanged;

        public MediaPlayer MediaPlayer
        {
            get => _mediaPlayer;
            private set
            {
                _mediaPlayer = value;
                OnPropertyChanged();
            }
        }

        public void OnAppearing()
        {
            // Loads the native LibVLC libraries, which must happen before the LibVLC constructor
            // runs.
            Core.Initialize();
            _libVlc = new LibVLC();
            MediaPlayer = new MediaPlayer(_libVlc);
        }

        public void StartPlayback(string url)
        {
            // The player keeps its own reference to the media, so ours can be released right after
            // Play.
            using (var media = CreateMedia(url))
            {
                MediaPlayer.Play(media);
            }
        }

        public void ChangeCreative(string url)
        {
            StartPlayback(url);
        }

        public void PausePlayer()
        {
            MediaPlayer.SetPause(true);
        }

        public void StopPlayback()
        {
            MediaPlayer.Stop();
        }

        public bool IsPlayerPlayingContent()
        {
            return MediaPlayer.IsPlaying;
        }

        private Media CreateMedia(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && !uri.IsFile
                ? new Media(_libVlc, uri)
                : new Media(_libVlc, url, FromType.FromPath);
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
