// Stand-in for the Sun Haven game types the plugin finds by name: the audio manager, the player's
// input pause list and the in-game console. Sources get volumes; nothing sounds.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Wish
{
    public class AudioManager : MonoBehaviour
    {
        private readonly Queue<Action> queued = new Queue<Action>();
        private readonly List<(AudioSource source, float volume)> loops = new List<(AudioSource, float)>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AudioSource PlayAudioInternal(AudioClip clip, float volume)
        {
            AudioSource source = Source(clip);
            source.volume = volume;
            source.Play();
            return source;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AudioSource PlayAudioImmediate(AudioClip clip, float volume)
        {
            AudioSource source = Source(clip);
            source.volume = volume;
            source.Play();
            return source;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AudioSource PlayAudioDontDestroy(AudioClip clip, float volume)
        {
            AudioSource source = Source(clip);
            DontDestroyOnLoad(source.gameObject);
            source.volume = volume;
            source.Play();
            return source;
        }

        /// <summary>
        /// Queues the clip; it plays when Update next runs.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volume)
        {
            queued.Enqueue(() =>
            {
                AudioSource source = Source(clip);
                source.volume = volume;
                source.Play();
            });
        }

        public AudioSource PlayLoop(AudioClip clip, float volume)
        {
            AudioSource source = Source(clip);
            source.loop = true;
            source.Play();
            loops.Add((source, volume));
            return source;
        }

        /// <summary>
        /// Runs the queued sounds, then sets every looping source to its volume.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            while (queued.Count > 0) queued.Dequeue()();
            foreach ((AudioSource source, float volume) in loops)
                if (source) source.volume = volume;
        }

        private static AudioSource Source(AudioClip clip)
        {
            AudioSource source = new GameObject(clip.name).AddComponent<AudioSource>();
            source.clip = clip;
            return source;
        }
    }

    public class Player : MonoBehaviour
    {
        public static Player Instance;
        public readonly HashSet<string> PauseObjects = new HashSet<string>();

        public void AddPauseObject(string key) => PauseObjects.Add(key);
        public void RemovePauseObject(string key) => PauseObjects.Remove(key);
    }
}

namespace QFSW.QC
{
    public class QuantumConsole : MonoBehaviour
    {
        public bool IsActive { get; private set; } = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object InvokeCommand(string command) => $"Command not found: '{command.Trim()}'";

        public void Deactivate() => IsActive = false;
    }
}
