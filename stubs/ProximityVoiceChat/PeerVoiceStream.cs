// Stand-in for the proximity voice chat plug-in (another plug-in, not on this machine), written from
// its callers in the acoustics plug-in (src/VoiceChat.cs): one peer's voice stream, whose private
// BuildSource makes the AudioSource the voice plays from (_source), and whose SetMuffle asks for the
// chat's own distance muffle, a low-pass and a volume applied to that voice.
using UnityEngine;

namespace ProximityVoiceChat.Voice.Audio
{
    public class PeerVoiceStream : MonoBehaviour
    {
        private AudioSource _source;
        private float _cutoff = 22000f, _volume = 1f, _low;
        private bool _muffled;

        private void Awake() => BuildSource();

        // The peer's voice: a placed, looping source on the stream's own object.
        private void BuildSource()
        {
            _source = gameObject.AddComponent<AudioSource>();
            _source.spatialBlend = 1f;
            _source.loop = true;
            _source.playOnAwake = false;
        }

        public void SetMuffle(float targetCutoff, float targetVolume, bool targetEnabled)
        {
            _cutoff = targetCutoff;
            _volume = targetVolume;
            _muffled = targetEnabled;
        }

        // The muffle: a one-pole low-pass at the cutoff, then the volume.
        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (!_muffled) return;
            float a = _cutoff >= 20000f ? 1f : 1f - Mathf.Exp(-2f * Mathf.PI * _cutoff / AudioSettings.outputSampleRate);
            for (int i = 0; i < data.Length; i += channels)
            {
                _low += a * (data[i] - _low);
                for (int c = 0; c < channels; c++) data[i + c] = _low * _volume;
            }
        }
    }
}
