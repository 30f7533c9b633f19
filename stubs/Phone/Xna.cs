// Stand-in for the XNA parts the phone code uses (Microsoft.Xna.Framework, .Audio, .Media): a
// sound effect that keeps its bytes and records each play, and a media library that records the
// pictures saved to it.
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Xna.Framework
{
    public static class FrameworkDispatcher
    {
        public static void Update() { }
    }
}

namespace Microsoft.Xna.Framework.Audio
{
    public sealed class SoundEffect
    {
        /// <summary>The bytes of each sound played.</summary>
        public static readonly List<byte[]> Played = new List<byte[]>();

        private byte[] data;

        public static SoundEffect FromStream(Stream stream)
        {
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            return new SoundEffect { data = copy.ToArray() };
        }

        public bool Play()
        {
            lock (Played)
                Played.Add(data);
            return true;
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public sealed class MediaLibrary
    {
        /// <summary>Each picture saved: its name and bytes.</summary>
        public static readonly List<KeyValuePair<string, byte[]>> SavedPictures = new List<KeyValuePair<string, byte[]>>();

        public void SavePicture(string name, byte[] imageBuffer)
        {
            lock (SavedPictures)
                SavedPictures.Add(new KeyValuePair<string, byte[]>(name, imageBuffer));
        }
    }
}
