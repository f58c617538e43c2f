using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace RoiDesRats;

// The king's sounds, made once by PrefabBuilder.CollectSounds; any of them may stay null.
internal static class Sounds
{
    internal static Sound Squeak, Squeal, Scratch, Scurry, KingLoop, Hurt, Death, Burst;
}

// Game sounds made from the embedded WAV clips, and the sources they play on.
internal static class Snd
{
    internal static Sound Make(string name, float volume, float pitch, float pitchVariation, params string[] clips)
    {
        try
        {
            return new Sound { Sounds = clips.Select(Clip).ToArray(), Volume = volume, Pitch = pitch, PitchRandom = pitchVariation };
        }
        catch (Exception e)
        {
            throw new InvalidDataException($"Sound {name}: {e.Message}", e);
        }
    }

    // An embedded 16-bit PCM WAV file: the "fmt " chunk gives channels and rate, "data" the samples.
    static AudioClip Clip(string name)
    {
        byte[] b = Resource.Embedded("RoiDesRats.sounds." + name + ".wav");
        int channels = 1, rate = 44100;
        for (int pos = 12; pos + 8 <= b.Length;)
        {
            string id = Encoding.ASCII.GetString(b, pos, 4);
            int size = BitConverter.ToInt32(b, pos + 4);
            if (id == "fmt ")
            {
                channels = BitConverter.ToInt16(b, pos + 10);
                rate = BitConverter.ToInt32(b, pos + 12);
            }
            else if (id == "data")
            {
                var samples = new float[size / 2];
                for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(b, pos + 8 + i * 2) / 32768f;
                var clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
            pos += 8 + size + (size & 1);
        }
        throw new InvalidDataException("No audio data in clip " + name);
    }

    // A named child with a 3D source that fades out linearly between min and max distance.
    internal static AudioSource Source(Transform parent, string name, float minDistance, float maxDistance)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var src = go.AddComponent<AudioSource>();
        src.playOnAwake = false;
        src.loop = true;
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = minDistance;
        src.maxDistance = maxDistance;
        src.volume = 0f;
        return src;
    }

    // A looping copy of the sound bound to one source; null when either is missing.
    internal static Sound Loop(Sound sound, AudioSource source, float volume)
    {
        if (sound == null || !source) return null;
        source.loop = true;
        return new Sound { Sounds = sound.Sounds, Volume = volume, Pitch = sound.Pitch, Source = source };
    }

    // Through the game's sound mixer, so its volume settings apply.
    internal static void Route(AudioSource source)
    {
        if (source && AudioManager.instance) source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
    }

    internal static void Play(Sound sound, Vector3 at, float volume, float pitch) => sound?.Play(at, volume, pitch);

    internal static void PlayLoop(Sound loop, bool on, float fadeIn, float fadeOut, float volume, float pitch)
        => loop?.PlayLoop(on, fadeIn, fadeOut, volume, pitch);
}
