/*
 * Plays a unit's vocal line as flat UI audio and restarts the menu music track when it is not
 * audibly playing, with dictionary snapshots of both for diagnostics. PlayUnitVoice borrows the
 * game's shared sound bank entry, zeroing its spatial blend and cooldown only for the one play
 * call. EnsureMenuMusic and MusicStatus read MusicHandler's current song and main audio source
 * through reflected fields that are cached once found. Errors are caught, and each feature logs at
 * most one warning.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Menu polish for the mod's overlay screens: plays the same SoundPlayer
    /// vocal line the vanilla UnitDisplay uses for voiced units, and makes
    /// sure the menu's own music track is playing.
    /// </summary>
    public static class MenuAudio
    {
        public const string MenuSongRef = "Misc/Menumusic";
        public const float UnitVoiceVolume = 0.5f;

        /// <summary>Plays the unit's vocal line as a flat, non-spatial UI sound.</summary>
        public static void PlayUnitVoice(UnitBlueprint unit)
        {
            if (unit == null) return;
            string vocalRef;
            try
            {
                // Reading VocalRef is guarded; any exception counts as "no voice", and the method
                // returns quietly.
                vocalRef = unit.VocalRef;
            }
            catch (Exception)
            {
                vocalRef = null;
            }
            if (string.IsNullOrEmpty(vocalRef)) return;
            try
            {
                var player = ServiceLocator.GetService<SoundPlayer>();
                if (player == null || player.soundBank == null) return;
                var entry = player.soundBank.GetSoundEffect(vocalRef);
                if (entry == null) return;
                // A non-positive pitch falls back to 1, so a VoicePitch of 0 plays at normal
                // pitch.
                float pitch = unit.VoicePitch > 0f ? unit.VoicePitch : 1f;
                // The entry belongs to the shared bank, so its original values are saved here and
                // put back in the finally block, even if PlaySoundEffect throws; other plays of
                // the same effect keep their own settings.
                float previousSpatial = entry.spatialBlend;
                float previousCooldown = entry.cooldown;
                AudioPlayer a;
                try
                {
                    entry.spatialBlend = 0f;
                    entry.cooldown = 0f;
                    a = player.PlaySoundEffect(vocalRef, UnitVoiceVolume, Vector3.zero,
                        default(SoundEffectVariations.MaterialType), null, pitch);
                }
                finally
                {
                    entry.spatialBlend = previousSpatial;
                    entry.cooldown = previousCooldown;
                }
                if (a != null && a.source != null)
                {
                    // The returned player's source is forced flat again, and its pitch is reset to
                    // defaultPitch only when that is positive.
                    a.source.spatialBlend = 0f;
                    if (a.defaultPitch > 0f) a.source.pitch = a.defaultPitch;
                }
                // HashSet.Add returns false for a ref already seen, so each distinct vocal ref is
                // logged once per process.
                if (loggedVoiceRefs.Add(vocalRef))
                {
                    Log.Debug("Unit voice '" + vocalRef + "' (pitch " + pitch + ", volume " + UnitVoiceVolume +
                              ", played=" + (a != null) + ")");
                }
            }
            catch (Exception e)
            {
                // voiceWarned latches on the first failure; every later failure is silent.
                if (!voiceWarned)
                {
                    voiceWarned = true;
                    Log.Warn("Unit voice playback failed: " + e);
                }
            }
        }

        /// <summary>Voice data of a unit, for diagnostics.</summary>
        public static Dictionary<string, object> DescribeVoice(UnitBlueprint unit)
        {
            var d = new Dictionary<string, object>();
            if (unit == null) return d;
            // Uses the entity's name when the blueprint has an Entity, otherwise the object's own
            // name.
            d["unit"] = (object)(unit.Entity != null ? unit.Entity.Name : unit.name);
            try
            {
                d["vocalRef"] = (object)unit.VocalRef;
            }
            catch (Exception e)
            {
                // On failure the value becomes the exception type name in angle brackets, e.g.
                // "<NullReferenceException>".
                d["vocalRef"] = (object)("<" + e.GetType().Name + ">");
            }
            try
            {
                // If VoicePitch throws, the "voicePitch" key is simply left out.
                d["voicePitch"] = (object)unit.VoicePitch;
            }
            catch (Exception) { }
            return d;
        }

        /// <summary>
        /// Starts the vanilla menu track unless it is already audibly playing.
        /// A stale current-song entry for the menu track is cleared first so
        /// the handler does not treat it as already running.
        /// </summary>
        public static void EnsureMenuMusic()
        {
            try
            {
                var music = ServiceLocator.GetService<MusicHandler>();
                if (music == null) return;
                if (music.m_songs == null || !music.m_songs.ContainsKey(MenuSongRef)) return;
                var current = GetCurrentSong(music);
                var source = GetMainSource(music);
                bool menuSongCurrent = current != null && current.songRef == MenuSongRef;
                // Returns early only when the menu song is current and its source is playing above
                // 0.01 volume; a current menu song whose source is stopped or silent falls through
                // and is restarted.
                if (menuSongCurrent && source != null && source.isPlaying && source.volume > 0.01f) return;
                // A near-zero timeScale skips the start; this shares musicWarned with the catch
                // below, so only the first of either warning is ever logged.
                if (Time.timeScale < 0.01f)
                {
                    if (!musicWarned)
                    {
                        musicWarned = true;
                        Log.Warn("Skipped menu music start: Time.timeScale is " + Time.timeScale);
                    }
                    return;
                }
                if (menuSongCurrent)
                {
                    var fi = CurrentSongField();
                    // If the field lookup failed, the stale entry stays, but PlayMenuMusic is
                    // still called.
                    if (fi != null) fi.SetValue(music, null);
                }
                music.PlayMenuMusic();
            }
            catch (Exception e)
            {
                if (!musicWarned)
                {
                    musicWarned = true;
                    Log.Warn("Menu music check failed: " + e);
                }
            }
        }

        /// <summary>Snapshot of music-manager state for the control server / doctor command.</summary>
        public static Dictionary<string, object> MusicStatus()
        {
            var d = new Dictionary<string, object>();
            var music = ServiceLocator.GetService<MusicHandler>();
            d["handler"] = (object)(music != null);
            d["timeScale"] = (object)Time.timeScale;
            // Without a handler, the result holds only the "handler" and "timeScale" keys.
            if (music == null) return d;
            d["hasMenuSong"] = (object)(music.m_songs != null && music.m_songs.ContainsKey(MenuSongRef));
            d["songCount"] = (object)(music.m_songs != null ? music.m_songs.Count : 0);
            d["mainAudioSourceID"] = (object)music.mainAudioSourceID;
            var current = GetCurrentSong(music);
            d["currentSong"] = (object)(current != null ? current.songRef : null);
            var source = GetMainSource(music);
            d["mainSourceIsPlaying"] = (object)(source != null && source.isPlaying);
            d["mainSourceVolume"] = (object)(source != null ? source.volume : 0f);
            d["mainSourceTime"] = (object)(source != null ? source.time : 0f);
            d["clip"] = (object)(source != null && source.clip != null ? source.clip.name : null);
            return d;
        }

        /// <summary>
        /// Vocal refs already written to the debug log by PlayUnitVoice.
        /// </summary>
        private static readonly HashSet<string> loggedVoiceRefs = new HashSet<string>();
        /// <summary>
        /// Filled lazily; a failed lookup leaves the field null, so the lookup is retried on the
        /// next call.
        /// </summary>
        private static FieldInfo currentSongField;
        private static FieldInfo sourcesField;
        /// <summary>
        /// One-shot latches so each warning is logged at most once per process.
        /// </summary>
        private static bool voiceWarned;
        private static bool musicWarned;

        private static FieldInfo CurrentSongField()
        {
            if (currentSongField == null) currentSongField = GameSurface.Field(typeof(MusicHandler), "m_currentSong");
            return currentSongField;
        }

        private static SongInstance GetCurrentSong(MusicHandler music)
        {
            var fi = CurrentSongField();
            if (fi == null) return null;
            // Returns null when the field holds something other than a SongInstance.
            return fi.GetValue(music) as SongInstance;
        }

        private static AudioSource GetMainSource(MusicHandler music)
        {
            if (sourcesField == null) sourcesField = GameSurface.Field(typeof(MusicHandler), "sources");
            if (sourcesField == null) return null;
            var arr = sourcesField.GetValue(music) as AudioSource[];
            if (arr == null) return null;
            // mainAudioSourceID indexes into the reflected sources array; an id outside the array,
            // e.g. -1 or the array length, yields null instead of throwing.
            int id = music.mainAudioSourceID;
            if (id < 0 || id >= arr.Length) return null;
            return arr[id];
        }
    }
}
