/*
 * Defines the editable settings of the config screen. Each entry reads and writes one value of a
 * ConfigData through its Get and Set delegates, and converts between that value and the text the
 * screen shows and accepts. The typed subclasses add range clamping, decimal rounding and percent
 * display for floats, hex normalisation for colours, and word parsing for booleans. Sanitize pulls
 * a stored value back into range in place. Snapshot instead copies a clamped value into a
 * RunTuning through the optional Tune delegate, leaving the stored value unchanged.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// A value the config screen can show and edit. The entry reads and writes the ConfigData it is
    /// given; Default is what Reset restores.
    /// </summary>
    public abstract class ConfigEntry
    {
        public string Id;
        public string Category;
        public string Section;
        public string Name;

        public abstract bool IsDefault(ConfigData d);
        public abstract void Reset(ConfigData d);
        public abstract string Display(ConfigData d);
        public abstract bool TryApplyText(ConfigData d, string text);

        /// <summary>
        /// Brings the stored value back into the entry's valid range; sanitizing twice changes nothing.
        /// </summary>
        public abstract void Sanitize(ConfigData d);

        /// <summary>
        /// Writes the stored value, clamped into range, into the run tuning. Does nothing by default.
        /// </summary>
        public virtual void Snapshot(ConfigData d, RunTuning t) { }
    }

    /// <summary>
    /// A whole-number setting; Min defaults to 0 and Max to 1000000 unless the definition sets
    /// them.
    /// </summary>
    public sealed class IntConfigEntry : ConfigEntry
    {
        public int Default;
        public int Min;
        public int Max = 1000000;
        public Func<ConfigData, int> Get;
        public Action<ConfigData, int> Set;
        public Action<RunTuning, int> Tune;

        public int Clamp(int value) => Mathf.Clamp(value, Min, Max);

        /// <summary>
        /// Clamps only the copy handed to Tune; with no Tune delegate nothing is written.
        /// </summary>
        public override void Snapshot(ConfigData d, RunTuning t) => Tune?.Invoke(t, Clamp(Get(d)));

        public override bool IsDefault(ConfigData d) => Get(d) == Default;
        public override void Reset(ConfigData d) => Set(d, Default);
        /// <summary>
        /// Shows the stored value as it is, even when it stays out of range until Sanitize runs.
        /// </summary>
        public override string Display(ConfigData d) => Get(d).ToString(CultureInfo.InvariantCulture);

        public override bool TryApplyText(ConfigData d, string text)
        {
            // Invariant parsing with integer style only, so "12" and " -3 " parse, while "1,000"
            // or "2.5" are rejected and leave the value unchanged.
            if (text == null || !int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
            {
                return false;
            }

            // Out-of-range input is accepted and clamped: with Min 0 and Max 10, "25" stores 10
            // and still reports success.
            Set(d, Clamp(result));
            return true;
        }

        public void Apply(ConfigData d, int value) => Set(d, Clamp(value));
        public override void Sanitize(ConfigData d) => Set(d, Clamp(Get(d)));
    }

    public sealed class FloatConfigEntry : ConfigEntry
    {
        public float Default;
        public float Min;
        public float Max = 1f;
        public int Decimals = 3;
        public bool Percent;
        public Func<ConfigData, float> Get;
        public Action<ConfigData, float> Set;
        public Action<RunTuning, float> Tune;

        public float Clamp(float value) => Mathf.Clamp(value, Min, Max);

        public override void Snapshot(ConfigData d, RunTuning t) => Tune?.Invoke(t, Clamp(Get(d)));

        public float RoundToDecimals(float value)
        {
            // With the default 3 decimals, 0.12345 becomes 123.45, rounds to 123 and returns
            // 0.123.
            float scale = Mathf.Pow(10f, Decimals);
            return Mathf.Round(value * scale) / scale;
        }

        /// <summary>
        /// The tolerance is half a unit of the last shown decimal. With 3 decimals, values within
        /// 0.0005 of each other count as equal, so a default of 0.1 still matches a stored 0.10004.
        /// </summary>
        public bool Matches(float a, float b) => Mathf.Abs(a - b) < 0.5f * Mathf.Pow(10f, -Decimals);

        public string Format(float value)
        {
            if (!Percent)
            {
                // The digits after the point are optional, so with 3 decimals 0.25 shows as "0.25"
                // and 1 shows as "1".
                return value.ToString("0." + new string('#', Mathf.Max(0, Decimals)), CultureInfo.InvariantCulture);
            }

            // Multiplying by 100 moves two decimals in front of the point, so percent shows two
            // fewer: with 3 decimals, 0.125 shows as "12.5%".
            return (value * 100f).ToString("0." + new string('#', Mathf.Max(0, Decimals - 2)), CultureInfo.InvariantCulture) + "%";
        }

        public override bool IsDefault(ConfigData d) => Matches(Get(d), Default);
        public override void Reset(ConfigData d) => Set(d, Default);
        public override string Display(ConfigData d) => Format(Get(d));

        public override bool TryApplyText(ConfigData d, string text)
        {
            if (text == null)
            {
                return false;
            }

            // A comma is read as a decimal point, so "0,5" parses like "0.5".
            string trimmed = text.Trim().Replace(',', '.');
            if (Percent && trimmed.EndsWith("%"))
            {
                trimmed = trimmed.Substring(0, trimmed.Length - 1).TrimEnd();
            }

            if (!float.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out float result)
                || float.IsNaN(result) || float.IsInfinity(result))
            {
                return false;
            }

            if (Percent)
            {
                // A percent entry divides by 100 whether or not the "%" sign was typed, so "25"
                // and "25%" both store 0.25.
                result /= 100f;
            }

            // Rounded to the entry's decimals before clamping, so the stored value matches what
            // Format can show.
            Set(d, Clamp(RoundToDecimals(result)));
            return true;
        }

        /// <summary>
        /// Clamps without rounding.
        /// </summary>
        public override void Sanitize(ConfigData d) => Set(d, Clamp(Get(d)));
    }

    public sealed class ColorConfigEntry : ConfigEntry
    {
        public string Default;
        public Func<ConfigData, string> Get;
        public Action<ConfigData, string> Set;

        /// <summary>
        /// Parses a colour, with or without a leading '#', into an opaque colour and its "#RRGGBB" form.
        /// </summary>
        public static bool TryParse(string text, out Color color, out string normalized)
        {
            color = Color.white;
            normalized = null;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            // A missing '#' is added, so bare hex such as "ff8800" is accepted.
            if (!trimmed.StartsWith("#"))
            {
                trimmed = "#" + trimmed;
            }

            if (!ColorUtility.TryParseHtmlString(trimmed, out color))
            {
                return false;
            }

            // Any alpha in the input is dropped. Normalized is always six upper-case hex digits
            // after '#', so "#f80" becomes "#FF8800".
            color.a = 1f;
            normalized = "#" + ColorUtility.ToHtmlStringRGB(color);
            return true;
        }

        public Color ColorOf(ConfigData d)
        {
            if (d != null && TryParse(Get(d), out Color color, out _))
            {
                return color;
            }

            // Falls back to the Default colour when there is no data or the stored text doesn't
            // parse.
            TryParse(Default, out color, out _);
            return color;
        }

        /// <summary>
        /// Compares normalized forms ignoring case, so a stored "#ff8800" counts as default when
        /// Default is "#FF8800".
        /// </summary>
        public override bool IsDefault(ConfigData d) =>
            TryParse(Get(d), out _, out string n) && string.Equals(n, Default, StringComparison.OrdinalIgnoreCase);
        public override void Reset(ConfigData d) => Set(d, Default);
        public override string Display(ConfigData d) => Get(d) ?? Default;

        public override bool TryApplyText(ConfigData d, string text)
        {
            if (!TryParse(text, out _, out string normalized))
            {
                return false;
            }

            // Stores the normalized "#RRGGBB" form, not the text as typed.
            Set(d, normalized);
            return true;
        }

        /// <summary>
        /// An unparsable stored value is replaced by Default; a valid one is rewritten in
        /// normalized form.
        /// </summary>
        public override void Sanitize(ConfigData d) =>
            Set(d, TryParse(Get(d), out _, out string n) ? n : Default);
    }

    public sealed class BoolConfigEntry : ConfigEntry
    {
        public bool Default;
        public Func<ConfigData, bool> Get;
        public Action<ConfigData, bool> Set;

        public static string Format(bool value) => value ? "On" : "Off";

        public override bool IsDefault(ConfigData d) => Get(d) == Default;
        public override void Reset(ConfigData d) => Set(d, Default);
        public override string Display(ConfigData d) => Format(Get(d));

        public override bool TryApplyText(ConfigData d, string text)
        {
            if (text == null)
            {
                return false;
            }

            // The text is trimmed and lower-cased first, so "ON", " Yes " and "1" all set true.
            // Any other text is rejected without changing the value.
            switch (text.Trim().ToLowerInvariant())
            {
                case "on":
                case "true":
                case "yes":
                case "1":
                    Set(d, true);
                    return true;
                case "off":
                case "false":
                case "no":
                case "0":
                    Set(d, false);
                    return true;
                default:
                    return false;
            }
        }

        public void Flip(ConfigData d) => Set(d, !Get(d));
        /// <summary>
        /// Every bool is already valid, so there is nothing to bring into range.
        /// </summary>
        public override void Sanitize(ConfigData d) { }
    }

    /// <summary>A heading the screen groups a tab's sections under.</summary>
    public class ConfigCategory { public string Id; public string Name; }

    /// <summary>One card of settings, and whether it starts expanded.</summary>
    public class ConfigSection { public string Id; public string Category; public string Name; public bool StartsExpanded; }
}
