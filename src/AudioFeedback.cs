/*
 * Synthesizes four short procedural sound cues at runtime and plays them through a small pool of
 * reusable Unity audio sources, with the cues shared over the network. Local events go through
 * Emit, which drops near-duplicates, plays the sound and broadcasts it. Cues from other players
 * come back through the Receive and PlayRemote methods and are played only. Every entry point
 * shares the same per-cue timestamp and position arrays, so one cue is not heard twice whether it
 * arrives locally or remotely. The pool and clips are built lazily on the first Play and torn down
 * by Clear, after which the next Play rebuilds them.
 */
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using System;
using UnityEngine;

namespace Ralnoza
{
    internal static class AudioFeedback
    {
        /// <summary>
        /// Cue IDs double as indexes into Clips, LastCueAt and LastCuePosition, which all hold four
        /// entries. Any ID above KillCue is rejected before indexing.
        /// </summary>
        internal const byte AimLockCue = 0;
        internal const byte BoneSnapCue = 1;
        internal const byte LimbLossCue = 2;
        internal const byte KillCue = 3;

        private const int SampleRate = 24000;
        private const int SourceCount = 6;
        private const float AimLockCooldown = 0.32f;
        private const float RepeatImpactCooldown = 0.065f;

        private static readonly AudioSource[] Sources = new AudioSource[SourceCount];
        /// <summary>
        /// Starting at -10 seconds lets the first cue of each kind pass every cooldown, since all
        /// cooldowns here are well under ten seconds.
        /// </summary>
        private static readonly float[] LastCueAt = new float[4] { -10f, -10f, -10f, -10f };
        private static readonly Vector3[] LastCuePosition = new Vector3[4];
        private static readonly AudioClip[] Clips = new AudioClip[4];
        private static GameObject _poolRoot;
        private static int _nextSource;

        public static void EmitBoneSnap(Vector3 position)
            => Emit(BoneSnapCue, position);

        public static void EmitLimbLoss(Vector3 position)
            => Emit(LimbLossCue, position);

        public static void EmitKill(Vector3 position)
            => Emit(KillCue, position);

        /// <summary>
        /// The broadcast depends only on RalnozaMod.Enabled and deduplication, not on local sound
        /// settings. Peers therefore still receive the cue when this player has muted it.
        /// </summary>
        private static void Emit(byte cue, Vector3 position, bool synchronize = true)
        {
            if (!RalnozaMod.Enabled || cue > KillCue) return;
            if (WasJustPlayed(cue, position)) return;
            RememberCue(cue, position);

            if (CanPlay(cue)) Play(cue, position, false);
            if (synchronize) FusionLimbSync.BroadcastSound(cue, position);
        }

        /// <summary>
        /// Plays only when the local player is the target. It uses the local head position, but
        /// because remote is false the aim-lock plays non-spatialized, so the position matters only
        /// for deduplication.
        /// </summary>
        public static void ReceiveTeammateAimLockCue(byte targetOwnerId)
        {
            if (targetOwnerId != PlayerIDManager.LocalSmallID || !CanPlay(AimLockCue)) return;

            var head = BoneLib.Player.Head;
            var position = head != null ? head.position : Vector3.zero;
            if (WasJustPlayed(AimLockCue, position)) return;
            RememberCue(AimLockCue, position);
            Play(AimLockCue, position, false);
        }

        public static void ReceiveNetworkCue(byte ownerId, byte cue, Vector3 position)
        {
            // Skips echoes of the local player's own broadcasts, which Emit has already played.
            if (ownerId == PlayerIDManager.LocalSmallID || !CanPlay(cue)
                || WasJustPlayed(cue, position)) return;
            RememberCue(cue, position);
            Play(cue, position, true);
        }

        /// <summary>
        /// Same as ReceiveNetworkCue but without the owner check, so the caller decides whether the
        /// cue is foreign.
        /// </summary>
        public static void PlayRemoteVisualCue(byte cue, Vector3 position)
        {
            if (!CanPlay(cue) || WasJustPlayed(cue, position)) return;
            RememberCue(cue, position);
            Play(cue, position, true);
        }

        /// <summary>
        /// Volumes at or below 0.001 count as muted, so no source is spent on an inaudible
        /// one-shot.
        /// </summary>
        private static bool CanPlay(byte cue)
        {
            if (cue > KillCue || !RalnozaMod.SoundEffectsEnabled) return false;
            if (cue == AimLockCue)
                return RalnozaMod.AimLockSoundEnabled && RalnozaMod.AimLockSoundVolume > 0.001f;
            return RalnozaMod.ImpactSoundVolume > 0.001f;
        }

        /// <summary>
        /// The aim-lock is throttled by time alone (0.32 s). The kill cue is dropped within 0.45 s
        /// if it lands within 1 m (sqrMagnitude &lt; 1). Impact cues are dropped within 0.065 s and
        /// 0.4 m (0.16 = 0.4²). For example, a bone snap 0.05 s after another one, 0.3 m away, is
        /// suppressed; at 0.5 m it plays.
        /// </summary>
        private static bool WasJustPlayed(byte cue, Vector3 position)
        {
            float now = Time.unscaledTime;
            if (cue == AimLockCue)
                return now - LastCueAt[cue] < AimLockCooldown;
            if (cue == KillCue)
                return now - LastCueAt[cue] < 0.45f
                    && (position - LastCuePosition[cue]).sqrMagnitude < 1f;
            return now - LastCueAt[cue] < RepeatImpactCooldown
                && (position - LastCuePosition[cue]).sqrMagnitude < 0.16f;
        }

        private static void RememberCue(byte cue, Vector3 position)
        {
            LastCueAt[cue] = Time.unscaledTime;
            LastCuePosition[cue] = position;
        }

        /// <summary>
        /// Any failure, including a clip that cannot be synthesized, is caught and logged as a
        /// warning so an audio fault does not escape to gameplay code.
        /// </summary>
        private static void Play(byte cue, Vector3 position, bool remote)
        {
            try
            {
                EnsureAudio();
                if (_poolRoot == null || Clips[cue] == null) return;

                AudioSource source = null;
                // Round-robin search for an idle source, starting after the last one used.
                // Example: with _nextSource = 4 and sources 4 and 5 busy, index (4+2)%6 = 0 is
                // taken and _nextSource becomes 1.
                for (int i = 0; i < Sources.Length; i++)
                {
                    int index = (_nextSource + i) % Sources.Length;
                    if (Sources[index] == null || Sources[index].isPlaying) continue;
                    source = Sources[index];
                    _nextSource = (index + 1) % Sources.Length;
                    break;
                }

                // When all six sources are busy, the next source in rotation is reused anyway
                // rather than dropping the cue.
                if (source == null)
                {
                    source = Sources[_nextSource];
                    _nextSource = (_nextSource + 1) % Sources.Length;
                    if (source == null) return;
                }

                source.transform.position = position;
                // The local player's own aim-lock plays as flat 2D audio; every other cue is fully
                // 3D at its world position.
                source.spatialBlend = cue == AimLockCue && !remote ? 0f : 1f;
                float volume = cue == AimLockCue
                    ? RalnozaMod.AimLockSoundVolume
                    : RalnozaMod.ImpactSoundVolume;
                source.PlayOneShot(Clips[cue], volume);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("A RalnoZa sound cue could not be played: " + ex.Message);
            }
        }

        private static void EnsureAudio()
        {
            // Rebuilds everything if the root, the first source or the first clip has gone
            // missing.
            if (_poolRoot != null && Sources[0] != null && Clips[AimLockCue] != null) return;

            _poolRoot = new GameObject("RalnoZa_NetworkSoundPool");
            for (int index = 0; index < Sources.Length; index++)
            {
                var child = new GameObject($"RalnoZa_SoundSource_{index}");
                child.transform.SetParent(_poolRoot.transform, false);
                var source = child.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                source.spatialBlend = 1f;
                source.dopplerLevel = 0f;
                source.minDistance = 1.2f;
                source.maxDistance = 60f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.priority = 32;
                Sources[index] = source;
            }

            Clips[AimLockCue] = CreateClip("RalnoZa_AimLock", 0.240f, MakeAimLockSamples());
            Clips[BoneSnapCue] = CreateClip("RalnoZa_BoneSnap", 0.160f, MakeBoneSnapSamples());
            Clips[LimbLossCue] = CreateClip("RalnoZa_LimbLoss", 0.820f, MakeLimbLossSamples());
            Clips[KillCue] = CreateClip("RalnoZa_KillConfirm", 0.340f, MakeKillSamples());
        }

        private static AudioClip CreateClip(string name, float duration, float[] samples)
        {
            // The clip is mono and non-streaming, with length taken from the sample array. A
            // failed SetData throws, and Play's catch handles it.
            var clip = AudioClip.Create(name, samples.Length, 1, SampleRate, false);
            if (clip == null || !clip.SetData(samples, 0))
                throw new InvalidOperationException("Could not synthesize the " + name + " cue.");
            return clip;
        }

        /// <summary>
        /// Produces 0.48 s (11520 samples) holding three beeps at 960, 1150 and 1340 Hz, each
        /// starting every 0.16 s. Each beep sounds for 0.105 s and is silent for the rest of its
        /// slot.
        /// </summary>
        private static float[] MakeAimLockSamples()
        {
            const float pulse = 0.160f;
            const float length = 0.105f;
            int count = Mathf.RoundToInt(SampleRate * 0.480f);
            float[] buffer = new float[count];
            for (int i = 0; i < buffer.Length; i++)
            {
                float t = i / (float)SampleRate;
                int pulseIndex = Mathf.FloorToInt(t / pulse);
                float local = t - pulseIndex * pulse;
                float occupied = local < length ? 1f : 0f;
                // The attack ramp reaches full level after 1/180 s (about 5.6 ms), and the level
                // then decays exponentially.
                float envelope = Mathf.Exp(-local * 12f)
                    * Mathf.Clamp01(local * 180f) * occupied;
                float frequency = 960f + pulseIndex * 190f;
                float tone = Mathf.Sin(2f * Mathf.PI * frequency * t)
                    + 0.22f * Mathf.Sin(2f * Mathf.PI * frequency * 2f * t);
                buffer[i] = tone * envelope * 0.56f;
            }
            return buffer;
        }

        private static float[] MakeBoneSnapSamples()
        {
            int count = Mathf.RoundToInt(SampleRate * 0.160f);
            float[] buffer = new float[count];
            // A fixed seed makes the noise identical every time the clip is rebuilt.
            var random = new System.Random(7391);
            for (int i = 0; i < buffer.Length; i++)
            {
                float t = i / (float)SampleRate;
                float noise = (float)(random.NextDouble() * 2.0 - 1.0);
                float crack = noise * Mathf.Exp(-t * 45f) * 0.58f;
                float ring = Mathf.Sin(2f * Mathf.PI * 92f * t) * Mathf.Exp(-t * 22f) * 0.38f;
                // A faint 1900 Hz click starts 28 ms in and fades quickly, layered over the noise
                // burst and a 92 Hz ring.
                float bite = t > 0.028f
                    ? Mathf.Sin(2f * Mathf.PI * 1900f * t) * Mathf.Exp(-(t - 0.028f) * 110f) * 0.08f
                    : 0f;
                buffer[i] = Mathf.Clamp((crack + ring + bite) * 0.55f, -0.7f, 0.7f);
            }
            return buffer;
        }

        private static float[] MakeKillSamples()
        {
            int count = Mathf.RoundToInt(SampleRate * 0.340f);
            float[] buffer = new float[count];
            for (int i = 0; i < buffer.Length; i++)
            {
                float t = i / (float)SampleRate;
                float hit = Mathf.Exp(-t * 14f) * Mathf.Clamp01(t * 70f);
                // The second, 640 Hz tone starts 75 ms after the low thump, whose pitch drifts
                // downward from 148 Hz.
                float confirm = Mathf.Max(0f, t - 0.075f);
                float tail = Mathf.Exp(-confirm * 19f) * Mathf.Clamp01(confirm * 80f);
                float body = Mathf.Sin(2f * Mathf.PI * (148f - 34f * t) * t) * hit * 0.34f;
                float lockTone = Mathf.Sin(2f * Mathf.PI * 640f * confirm) * tail * 0.22f;
                buffer[i] = Mathf.Clamp((body + lockTone) * 0.8f, -0.6f, 0.6f);
            }
            return buffer;
        }

        private static float[] MakeLimbLossSamples()
        {
            int count = Mathf.RoundToInt(SampleRate * 0.820f);
            float[] buffer = new float[count];
            var random = new System.Random(1947);
            float filtered = 0f;
            for (int i = 0; i < buffer.Length; i++)
            {
                float t = i / (float)SampleRate;
                float unit = t / 0.820f;
                float white = (float)(random.NextDouble() * 2.0 - 1.0);
                // A one-pole low-pass: each step moves 3.5% of the way toward the new white-noise
                // sample, giving a darker rumble.
                filtered += (white - filtered) * 0.035f;

                // Amplitude pulses at 3.2 Hz between 0.42 and 1.0.
                float grind = 0.42f + 0.58f * Mathf.Abs(Mathf.Sin(2f * Mathf.PI * 3.2f * t));
                float envelope = Mathf.Exp(-t * 3.25f) * Mathf.Clamp01(t * 45f) * grind;
                // unit runs from 0 to 1 across the clip, so the base pitch falls from 112 Hz to 54
                // Hz, with a small wobble on top.
                float tear = Mathf.Sin(2f * Mathf.PI * (112f - 58f * unit + 9f * Mathf.Sin(t * 14f)) * t) * 0.24f;
                float sweep = Mathf.Sin(2f * Mathf.PI * (47f + 14f * Mathf.Sin(t * 16f)) * t) * 0.28f;
                float roughLow = filtered * 0.72f + white * 0.24f;
                float roughHigh = white * (0.14f + 0.12f * Mathf.Abs(Mathf.Sin(2f * Mathf.PI * 11f * t)));
                buffer[i] = Mathf.Clamp((tear + sweep + roughLow + roughHigh) * envelope * 0.82f, -0.55f, 0.55f);
            }
            return buffer;
        }

        /// <summary>
        /// Also resets timestamps to -10 so that cues right after a reset are not treated as
        /// repeats.
        /// </summary>
        public static void Clear()
        {
            if (_poolRoot != null) UnityEngine.Object.Destroy(_poolRoot);
            _poolRoot = null;
            for (int index = 0; index < Sources.Length; index++) Sources[index] = null;
            for (int index = 0; index < Clips.Length; index++)
            {
                if (Clips[index] != null) UnityEngine.Object.Destroy(Clips[index]);
                Clips[index] = null;
                LastCueAt[index] = -10f;
                LastCuePosition[index] = Vector3.zero;
            }
            _nextSource = 0;
        }
    }
}
