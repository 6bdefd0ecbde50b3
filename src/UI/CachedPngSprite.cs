/*
 * Loads one sprite on first use and remembers the outcome, including a failure, so each instance
 * reads the disk at most once. Get, HasArt and the Loader callback all go through that same cached
 * attempt.
 */
using System;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// One bundled PNG, read from disk once per game run.
    ///
    /// Besides loading it, this owns the fallback rule: a missing PNG logs its note once and yields the fallback, and
    /// <see cref="HasArt"/> tells whether the real art was found.
    /// </summary>
    public class CachedPngSprite
    {
        readonly string pngName;
        readonly Func<Sprite> fallback;
        readonly string missingNote;
        readonly Vector4 border;
        readonly bool crisp;

        Sprite sprite;
        bool tried;
        bool hasArt;

        /// <param name="fallback">What a missing PNG loads as. Null leaves the caller to test <see cref="HasArt"/> and decorate nothing.</param>
        public CachedPngSprite(string pngName, Func<Sprite> fallback, string missingNote = null, Vector4 border = default, bool crisp = false)
        {
            this.pngName = pngName;
            this.fallback = fallback;
            this.missingNote = missingNote;
            this.border = border;
            this.crisp = crisp;
        }

        public string PngName
            => pngName;

        /// <summary>Loads the PNG on the first call and returns the cached result, or the fallback, after that.</summary>
        public Sprite Get()
        {
            // The tried flag is set before loading, so a failed load is never retried and the
            // missing note is logged at most once.
            if (tried)
                return sprite;
            tried = true;
            sprite = SpriteLoader.LoadPngSprite(pngName, border, crisp);
            hasArt = sprite != null;
            if (hasArt)
                return sprite;
            // With a null note, a missing PNG is not logged.
            if (missingNote != null)
                Log.Warn($@"Assets\Sprites\{pngName} is missing, so {missingNote}; reinstall the mod.");
            // The fallback is called once and its sprite is cached. With no fallback, Get keeps
            // returning null.
            if (fallback != null)
                sprite = fallback();
            return sprite;
        }

        /// <summary><see cref="Get"/> wrapped as a callback loader.</summary>
        public Action<Action<Sprite>> Loader()
            => cb =>
            {
                // The callback runs immediately, on the caller's thread, with the cached sprite.
                cb(Get());
            };

        /// <summary>True when the PNG itself was found.</summary>
        public bool HasArt
        {
            get
            {
                // Reading HasArt triggers the load if nothing has tried it yet.
                Get();
                return hasArt;
            }
        }
    }
}
