/*
 * Turns an embedded WAV resource into an AudioClip. It reads the format fields at fixed offsets,
 * walks the chunks to find the data, and scales each 16-bit sample to a float.
 */
using System;
using System.Text;
using UnityEngine;

namespace Bibliothecaire;

/// <summary>
/// Reads 16-bit PCM WAV resources embedded in the assembly into audio clips.
/// </summary>
internal static class Wav
{
    public static AudioClip Load(string resource, string clipName)
    {
        var wav = Resource.Embedded(resource);

        // RIFF header: format fields, then chunks until 'data'
        int channels = BitConverter.ToInt16(wav, 22);
        int sampleRate = BitConverter.ToInt32(wav, 24);
        int bits = BitConverter.ToInt16(wav, 34);
        // Any other sample size throws, and Sounds.Make catches and skips that clip.
        if (bits != 16) throw new Exception("only 16-bit PCM");

        // Position 12 is just past the RIFF header, which holds the "RIFF" tag, the size and
        // "WAVE".
        int pos = 12, dataOffset = -1, dataLength = 0;
        while (pos + 8 <= wav.Length)
        {
            string id = Encoding.ASCII.GetString(wav, pos, 4);
            int len = BitConverter.ToInt32(wav, pos + 4);
            if (id == "data") { dataOffset = pos + 8; dataLength = len; break; }
            // Chunks are padded to an even length, so an odd length such as 17 moves 8 + 17 + 1
            // bytes.
            pos += 8 + len + (len & 1);
        }
        if (dataOffset < 0) throw new Exception("no data chunk");

        int samples = dataLength / 2;
        var floats = new float[samples];
        for (int i = 0; i < samples; i++)
            floats[i] = BitConverter.ToInt16(wav, dataOffset + i * 2) / 32768f;

        // The length counts frames, not samples. For example, 2000 stereo samples make 1000
        // frames.
        var clip = AudioClip.Create(clipName, samples / channels, channels,
                                    sampleRate, false);
        clip.SetData(floats, 0);
        // This flag keeps the clip from being unloaded as an unused asset.
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }
}
