/*
 * Plays unit voice lines as flat 2D sound, keeps the menu song running, and reports how far into
 * that song playback is. Voice lines go through the game's SoundPlayer. The SoundPlayer's shared
 * sound effect settings are changed only for the length of one play call. The music methods share
 * cached reflection handles on MusicHandler to read the current song and its main audio source.
 * Every entry point catches its own exceptions and logs a warning once instead of throwing into
 * menu code.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    public static class MenuAudio
    {
        /// <summary>Song key of the menu music.</summary>
        public const string MenuSongRef = "Misc/Menumusic";

        /// <summary>
        /// Passed as the volume of every voice line and echoed in the one-time debug line.
        /// </summary>
        public const float UnitVoiceVolume = 0.5f;

        /// <summary>
        /// Reflection handles, looked up on first use and then reused; while a lookup yields null,
        /// callers treat the song or source as absent.
        /// </summary>
        private static FieldInfo currentSongField;
        private static FieldInfo sourcesField;
        /// <summary>
        /// One warning per session for each feature; musicWarned is shared by the pause case and
        /// the exception case, so only the first of those is logged.
        /// </summary>
        private static bool voiceWarned;
        private static bool musicWarned;
        /// <summary>
        /// Sound refs that have already written a debug line, so each voice is logged at most once.
        /// </summary>
        private static readonly HashSet<string> loggedVoiceRefs = new HashSet<string>();

        public static void PlayUnitVoice(UnitBlueprint unit)
        {
            if (unit == null) return;

            string soundRef = null;
            // Any exception from reading VocalRef counts as the unit having no voice.
            try { soundRef = unit.VocalRef; }
            catch (Exception) { soundRef = null; }

            if (string.IsNullOrEmpty(soundRef)) return;

            try
            {
                SoundPlayer player = ServiceLocator.GetService<SoundPlayer>();
                if (player == null || player.soundBank == null) return;

                SoundEffectInstance effect = player.soundBank.GetSoundEffect(soundRef);
                if (effect == null) return;

                // A VoicePitch of zero or below falls back to normal pitch 1.
                float pitch = unit.VoicePitch > 0f ? unit.VoicePitch : 1f;

                // The effect object is shared by every play of this sound, so its settings are
                // saved here and put back in the finally block, even if PlaySoundEffect throws.
                float previousSpatialBlend = effect.spatialBlend;
                float previousCooldown = effect.cooldown;
                AudioPlayer audio;
                try
                {
                    // Flat 2D source that ignores the per-effect cooldown so fast
                    // clicking never skips a line.
                    effect.spatialBlend = 0f;
                    effect.cooldown = 0f;
                    audio = player.PlaySoundEffect(soundRef, UnitVoiceVolume, Vector3.zero, default(SoundEffectVariations.MaterialType), null, pitch);
                }
                finally
                {
                    effect.spatialBlend = previousSpatialBlend;
                    effect.cooldown = previousCooldown;
                }

                // The returned player's source is set to 2D again, and its pitch is set to the
                // player's defaultPitch whenever that is positive.
                if (audio != null && audio.source != null)
                {
                    audio.source.spatialBlend = 0f;
                    if (audio.defaultPitch > 0f)
                    {
                        audio.source.pitch = audio.defaultPitch;
                    }
                }

                // HashSet.Add returns false for a ref already seen, which skips the log line on
                // repeats.
                if (loggedVoiceRefs.Add(soundRef))
                {
                    Log.Debug("Unit voice '" + soundRef + "' (pitch " + pitch + ", volume " + UnitVoiceVolume + ", played=" + (audio != null) + ")");
                }
            }
            catch (Exception ex)
            {
                if (!voiceWarned)
                {
                    voiceWarned = true;
                    Log.Warn("Unit voice lines could not be played (" + ex.Message + ").");
                }
            }
        }

        public static void EnsureMenuMusic()
        {
            try
            {
                MusicHandler music = ServiceLocator.GetService<MusicHandler>();
                if (music == null) return;
                // Nothing to do when the menu song is not registered with the handler.
                if (music.m_songs == null || !music.m_songs.ContainsKey(MenuSongRef)) return;

                SongInstance current = GetCurrentSong(music);
                AudioSource source = GetMainSource(music);
                // The early return needs all of these to hold: the menu song is current, and its
                // main source is playing above 0.01 volume. A menu song whose source has faded to
                // volume 0 falls through and is started again.
                bool songAlreadyUp = current != null && current.songRef == MenuSongRef;
                if (songAlreadyUp && source != null && source.isPlaying && source.volume > 0.01f) return;

                // Time.timeScale 0 (pause menu) keeps a newly started song silent,
                // so only act while time still flows.
                if (Time.timeScale < 0.01f)
                {
                    if (!musicWarned)
                    {
                        musicWarned = true;
                        Log.Warn("The menu music was not started because the game is paused (time scale " + Time.timeScale + ").");
                    }
                    return;
                }

                // PlayMenuMusic reuses an existing song, so clear it to get a fresh instance.
                if (songAlreadyUp)
                {
                    FieldInfo field = CurrentSongField();
                    if (field != null) field.SetValue(music, null);
                }
                music.PlayMenuMusic();
            }
            catch (Exception ex)
            {
                if (!musicWarned)
                {
                    musicWarned = true;
                    Log.Warn("The menu music could not be started (" + ex.Message + ").");
                }
            }
        }

        /// <summary>Current playback position and length of the menu song, or false if it is not up.</summary>
        public static bool TryMenuSongPosition(out float seconds, out float length)
        {
            seconds = length = 0f;
            try
            {
                MusicHandler music = ServiceLocator.GetService<MusicHandler>();
                if (music == null) return false;
                SongInstance current = GetCurrentSong(music);
                if (current == null || current.songRef != MenuSongRef) return false;
                AudioSource source = GetMainSource(music);
                // The frequency check keeps the division below from dividing by zero.
                if (source == null || !source.isPlaying || source.clip == null || source.clip.frequency <= 0)
                {
                    return false;
                }
                // timeSamples counts samples played, so 1,323,000 samples of a 44,100 Hz clip give
                // 30 seconds.
                seconds = (float)source.timeSamples / source.clip.frequency;
                length = source.clip.length;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static FieldInfo CurrentSongField()
        {
            // Cached after the first lookup; a failed lookup is retried on the next call because
            // the field stays null.
            if (currentSongField == null) currentSongField = GameSurface.Field(typeof(MusicHandler), "m_currentSong");
            return currentSongField;
        }

        private static SongInstance GetCurrentSong(MusicHandler music)
        {
            FieldInfo field = CurrentSongField();
            return field != null ? field.GetValue(music) as SongInstance : null;
        }

        private static AudioSource GetMainSource(MusicHandler music)
        {
            if (sourcesField == null) sourcesField = GameSurface.Field(typeof(MusicHandler), "sources");
            if (sourcesField == null) return null;
            AudioSource[] sources = sourcesField.GetValue(music) as AudioSource[];
            if (sources == null) return null;
            int id = music.mainAudioSourceID;
            // A mainAudioSourceID outside the array yields no source rather than an exception.
            return id >= 0 && id < sources.Length ? sources[id] : null;
        }
    }
}
