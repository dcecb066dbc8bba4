// Stand-in for the Mirage mod's voice playback: Mirage.Unity.AudioStream, the component that plays a mimic's voice through an AudioSource.
using UnityEngine;

namespace Mirage.Unity
{
    /// <summary>Plays a mimicked voice. The host attaches the source it plays through by setting <see cref="AudioSource"/>.</summary>
    public class AudioStream : MonoBehaviour
    {
        /// <summary>The source the voice plays through.</summary>
        public AudioSource AudioSource { get; set; }
    }
}
