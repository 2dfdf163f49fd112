// Stand-in for UnityEngine.AudioClip: sample data held in memory, made by AudioClip.Create.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        // Interleaved: samples * channels values.
        float[] _data = Array.Empty<float>();
        int _samples;
        int _channels = 1;
        int _frequency = 44100;

        public int samples => _samples;

        public int frequency => _frequency;

        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples < 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels < 1) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency < 1) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name,
                _samples = lengthSamples,
                _channels = channels,
                _frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        // Writes data (interleaved) from the sample offset on; what does not fit past the end is dropped.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples > _samples) return false;
            int start = offsetSamples * _channels;
            int count = Math.Min(data.Length, _data.Length - start);
            Array.Copy(data, 0, _data, start, count);
            return true;
        }

        // Fills data (interleaved) from the sample offset on; values past the clip's end are zero.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples > _samples) return false;
            int start = offsetSamples * _channels;
            int count = Math.Min(data.Length, _data.Length - start);
            Array.Copy(_data, start, data, 0, count);
            Array.Clear(data, count, data.Length - count);
            return true;
        }

        // A copied clip gets its own samples.
        internal override void AfterClone(Dictionary<Object, Object> map)
        {
            _data = (float[])_data.Clone();
        }
    }
}
