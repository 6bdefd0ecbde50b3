/*
 * Holds the fixed styles for the header, background, card, end-screen and timeline slots, each
 * read once from a JSON preset embedded in the assembly when the class is first used. A preset's
 * Variant letter picks a material path through CardAssets' variant list, and a flag in the same
 * file turns the slot on. Any load failure leaves the slot off with default settings. Attach
 * registers a host and reconciles it with its style, and each LowPolySurface calls Detach when it
 * is destroyed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>Whether each low-poly slot is on and what it shows, loaded once from the presets
    /// embedded in the dll, and the surfaces placed on hosts for the header and background slots.</summary>
    public static class LowPolyTheme
    {
        /// <summary>A slot, its material, and whether it is on.</summary>
        public class Style
        {
            public bool On;
            public string MaterialPath;
            public LowPolyMaterial.Settings Settings;
        }

        /// <summary>A shipped preset file: the material toggle with the settings beside it.</summary>
        public class Preset
        {
            public string Variant;
            public bool Header;
            public bool Background;
            public bool Cards;
            public LowPolyMaterial.Settings Settings;

            public int Version = 1;
        }

        private class Host
        {
            public RectTransform Rect;
            public Slot Slot;
            public LowPolySurface Surface;
            public string Path;
        }

        /// <summary>The screen slots a host can attach to.</summary>
        public enum Slot { Header, Background }

        public const string HeaderPresetName = "screen-header";
        public const string BackgroundPresetName = "screen-background";
        public const string CardsPresetName = "card-background";
        public const string EndScreenPresetName = "end-screen-background";
        public const string TimelinePresetName = "timeline-background";

        /// <summary>
        /// The static initialiser loads these in declaration order. The end-screen slot is switched
        /// by its own file's Background flag, and the timeline slot is on whenever its file is
        /// found and parses.
        /// </summary>
        public static readonly Style ShippedHeader = LoadShipped(HeaderPresetName, p => p.Header);
        public static readonly Style ShippedBackground = LoadShipped(BackgroundPresetName, p => p.Background);
        public static readonly Style ShippedCards = LoadShipped(CardsPresetName, p => p.Cards);
        public static readonly Style ShippedEndScreen = LoadShipped(EndScreenPresetName, p => p.Background);
        public static readonly Style ShippedTimeline = LoadShipped(TimelinePresetName, a => true);

        private static readonly List<Host> hosts = new List<Host>();

        public static Style StyleFor(Slot slot)
        {
            // Any slot other than Background falls back to the header style.
            return slot == Slot.Background ? ShippedBackground : ShippedHeader;
        }

        public static Style CardStyle() => ShippedCards;
        public static Style EndScreenStyle() => ShippedEndScreen;
        public static Style TimelineStyle() => ShippedTimeline;

        /// <summary>Registers rect as a host for slot, dropping hosts whose rect is gone, and puts a
        /// low-poly surface over it when the slot's style is on.</summary>
        public static void Attach(RectTransform rect, Slot slot)
        {
            if (rect == null)
            {
                return;
            }
            // Unity reports a destroyed rect as null, so hosts of destroyed screens are pruned on
            // each attach.
            hosts.RemoveAll(h => h.Rect == null);
            var host = new Host { Rect = rect, Slot = slot };
            hosts.Add(host);
            Reconcile(host);
        }

        public static void Detach(LowPolySurface surface)
        {
            // The casts compare plain references and skip Unity's overloaded null check, which
            // already treats a surface inside OnDestroy as null. Without them, its host would not
            // match here.
            if ((object)surface == null)
            {
                return;
            }
            hosts.RemoveAll(h => (object)h.Surface == surface || h.Rect == null);
        }

        /// <summary>The cards' material, or null when the cards style is off or has no material.</summary>
        public static Material CardMaterial()
        {
            Style style = CardStyle();
            if (!style.On || string.IsNullOrEmpty(style.MaterialPath))
            {
                return null;
            }
            return CardAssets.MaterialAt(style.MaterialPath);
        }

        /// <summary>Reconciles one host with its style: a surface where the style is on, none where it
        /// is off, and rebuilt when the material changes.</summary>
        private static void Reconcile(Host host)
        {
            Style style = StyleFor(host.Slot);
            // A style with no material path counts as off even when its flag is on.
            bool want = style.On && !string.IsNullOrEmpty(style.MaterialPath);
            if (host.Surface != null)
            {
                // An existing surface is torn down when the slot turned off or its material path
                // changed.
                if (!want || host.Path != style.MaterialPath)
                {
                    UnityEngine.Object.Destroy(host.Surface.gameObject);
                    host.Surface = null;
                }
            }
            if (!want)
            {
                return;
            }
            if (host.Surface == null)
            {
                Material mat = CardAssets.MaterialAt(style.MaterialPath);
                host.Surface = LowPolySurface.Create(host.Rect, mat, style.Settings);
                // Create returns null when the material lookup gave nothing, which leaves the host
                // registered without a surface.
                if (host.Surface == null)
                {
                    return;
                }
                host.Surface.name = "LowPolyTheme_" + host.Slot;
                // First sibling, so it draws behind the host's other children.
                host.Surface.transform.SetAsFirstSibling();
                host.Path = style.MaterialPath;
            }
            else
            {
                // Same material, so only the settings are pushed again.
                host.Surface.Apply(style.Settings);
            }
        }

        private static Style LoadShipped(string name, Func<Preset, bool> flag)
        {
            // Starts off with default settings. The slot keeps this when the resource is missing
            // or loading throws.
            var style = new Style { On = false, MaterialPath = null, Settings = LowPolyMaterial.Settings.Defaults() };
            try
            {
                // Embedded so the presets ship inside the dll.
                string json = ReadEmbedded("RoguelikeMode.shader_config." + name + ".json");
                if (json == null)
                {
                    return style;
                }
                // Filled in place, so top-level keys absent from the file keep these values:
                // variant A and default settings.
                var preset = new Preset { Settings = LowPolyMaterial.Settings.Defaults(), Variant = "A" };
                JsonConvert.PopulateObject(json, preset);
                if (preset.Settings != null)
                {
                    style.Settings = preset.Settings;
                }
                string variant = preset.Variant;
                // An unknown variant falls back to the A material path.
                style.MaterialPath = PathOf(variant) ?? "Assets/Materials/UILowPolyA.mat";
                style.On = flag(preset);
            }
            catch (Exception ex)
            {
                Log.Warn("Shader preset '" + name + "' failed to load, that slot stays plain: " + ex.Message);
                style.On = false;
            }
            return style;
        }

        /// <summary>The text of a resource embedded in the dll, or null when there is none.</summary>
        internal static string ReadEmbedded(string resource)
        {
            // Both the stream and the reader are disposed on every path. A missing resource
            // returns null rather than throwing, and LoadShipped treats that as slot off.
            using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    return null;
                }
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>The material file behind a variant letter, or null for an unknown one.</summary>
        public static string PathOf(string variant)
        {
            // Null becomes empty, and the letter is trimmed and upper-cased, so " a " matches "A".
            // The first entry with that letter wins.
            string letter = (variant ?? "").Trim().ToUpperInvariant();
            foreach (CardAssets.LowPolyVariant entry in CardAssets.LowPolyVariants)
            {
                if (entry.Letter == letter)
                {
                    return entry.Path;
                }
            }
            return null;
        }
    }
}
