// Stand-in for the Windows media player (Windows.Media.Playback and Windows.Media.Core), which
// only Windows has. It keeps the source and whether it plays; it plays no sound. Compiled only
// where the build is not Windows.
namespace Windows.Media.Core
{
    /// <summary>
    /// A source of media, made from a URI.
    /// </summary>
    public sealed class MediaSource
    {
        private MediaSource(Uri uri) => Uri = uri;

        /// <summary>The URI the source was made from.</summary>
        public Uri Uri { get; }

        public static MediaSource CreateFromUri(Uri uri) => new(uri);
    }
}

namespace Windows.Media.Playback
{
    using Windows.Media.Core;

    /// <summary>
    /// The sound device: holds the source and whether it plays.
    /// </summary>
    public sealed class MediaPlayer : IDisposable
    {
        public MediaSource? Source { get; set; }

        /// <summary>True between Play and Pause or Dispose.</summary>
        public bool IsPlaying { get; private set; }

        public void Play() => IsPlaying = Source != null;

        public void Pause() => IsPlaying = false;

        public void Dispose() => IsPlaying = false;
    }
}
