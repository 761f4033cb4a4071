/*
 * Recolors unit textures from a player's army color scheme. A static catalog lists, per unit type,
 * labels for three color regions and whether a mask texture or a shader-side procedural mask
 * selects them. The scheme data, stored through JsonUtility, holds scheme-wide primary, secondary
 * and accent regions plus optional per-unit overrides. The texture cache resolves the regions for
 * a unit, pushes them into a material built from a Resources shader, renders the source through it
 * and keeps the read-back texture under a key of all inputs, returning the untouched source
 * whenever recoloring does not apply.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArchBattle
{
    /// <summary>
    /// One unit's recolorable regions: German and English labels per region, an optional mask
    /// resource path and, for procedural masking, a profile number that the cache passes to the
    /// shader as _ProceduralProfile.
    /// </summary>
    public sealed class ArmyColorUnitDefinition
    {
        public readonly UnitType Unit;
        public readonly string[] GermanRegions;
        public readonly string[] EnglishRegions;
        public readonly string MaskResource;
        public readonly bool UseProceduralMask;
        public readonly int ProceduralMaskProfile;

        public ArmyColorUnitDefinition(UnitType unit, string[] germanRegions,
            string[] englishRegions, string maskResource = "", bool useProceduralMask = false,
            int proceduralMaskProfile = 0)
        {
            Unit = unit;
            GermanRegions = germanRegions;
            EnglishRegions = englishRegions;
            MaskResource = maskResource;
            UseProceduralMask = useProceduralMask;
            ProceduralMaskProfile = proceduralMaskProfile;
        }
    }

    public static class ArmyColorUnitCatalog
    {
        /// <summary>
        /// Every entry labels its regions in the order primary, secondary, accent, has an empty
        /// mask resource and uses the procedural mask; only Tank passes profile 2.
        /// </summary>
        private static readonly Dictionary<UnitType, ArmyColorUnitDefinition>
            Definitions = new Dictionary<UnitType, ArmyColorUnitDefinition>
        {
            [UnitType.Soldier] = new ArmyColorUnitDefinition(UnitType.Soldier,
                new[] {"Rüstung", "Unteranzug", "Akzente"},
                new[] {"Armour", "Undersuit", "Accents"}, "", true, 1),
            [UnitType.Tank] = new ArmyColorUnitDefinition(UnitType.Tank,
                new[] {"Turm", "Chassis", "Akzente"},
                new[] {"Turret", "Chassis", "Accents"}, "", true, 2),
            [UnitType.Scout] = new ArmyColorUnitDefinition(UnitType.Scout,
                new[] {"Panzerung", "Chassis", "Akzente"},
                new[] {"Armour", "Chassis", "Accents"}, "", true, 1),
            [UnitType.Mech] = new ArmyColorUnitDefinition(UnitType.Mech,
                new[] {"Panzerung", "Mechanik", "Akzente"},
                new[] {"Armour", "Mechanics", "Accents"}, "", true, 1),
            [UnitType.Artillery] = new ArmyColorUnitDefinition(UnitType.Artillery,
                new[] {"Geschütz", "Chassis", "Akzente"},
                new[] {"Cannon", "Chassis", "Accents"}, "", true, 1),
            [UnitType.Aircraft] = new ArmyColorUnitDefinition(UnitType.Aircraft,
                new[] {"Rumpf", "Tragflächen", "Akzente"},
                new[] {"Fuselage", "Wings", "Accents"}, "", true, 1),
            [UnitType.HQ] = new ArmyColorUnitDefinition(UnitType.HQ,
                new[] {"Panzerung", "Struktur", "Akzente"},
                new[] {"Armour", "Structure", "Accents"}, "", true, 1)
        };

        /// <summary>
        /// The same seven unit types as the dictionary keys, in a fixed order for iteration.
        /// </summary>
        public static readonly UnitType[] SupportedUnits =
        {
            UnitType.Soldier, UnitType.Tank, UnitType.Scout, UnitType.Mech,
            UnitType.Artillery, UnitType.Aircraft, UnitType.HQ
        };

        public static bool TryGet(UnitType unit, out ArmyColorUnitDefinition definition)
        {
            return Definitions.TryGetValue(unit, out definition);
        }
    }

    /// <summary>
    /// One color region: two hex colors plus gradient settings; the cache parses the hex strings
    /// and turns an unparsable value into white.
    /// </summary>
    [Serializable]
    public sealed class ArmyColorRegionData
    {
        public string ColorAHex = "#1976D2";
        public string ColorBHex = "#0D2742";
        public bool Gradient;
        public int GradientDirection;

        /// <summary>
        /// Field-by-field copy, so an override can be edited without changing the region it was
        /// copied from.
        /// </summary>
        public ArmyColorRegionData Clone()
        {
            return new ArmyColorRegionData
            {
                ColorAHex = ColorAHex,
                ColorBHex = ColorBHex,
                Gradient = Gradient,
                GradientDirection = GradientDirection
            };
        }
    }

    /// <summary>
    /// Per-unit replacement of all three regions, matched to a unit by UnitId equal to the UnitType
    /// name, e.g. "Tank".
    /// </summary>
    [Serializable]
    public sealed class ArmyColorUnitOverrideData
    {
        public string UnitId = string.Empty;
        public bool Enabled = true;
        public ArmyColorRegionData Primary = new ArmyColorRegionData();
        public ArmyColorRegionData Secondary = new ArmyColorRegionData();
        public ArmyColorRegionData Accent = new ArmyColorRegionData();
    }

    [Serializable]
    public sealed class ArmyColorSchemeData
    {
        /// <summary>
        /// FromJson rejects any other value and falls back to defaults.
        /// </summary>
        public int Version = 1;
        /// <summary>
        /// While true the texture cache returns source textures unchanged, so a freshly created
        /// default scheme recolors nothing.
        /// </summary>
        public bool UseOriginalColors = true;
        public ArmyColorRegionData Primary = new ArmyColorRegionData();
        public ArmyColorRegionData Secondary = new ArmyColorRegionData
        {
            ColorAHex = "#172432", ColorBHex = "#05090D"
        };
        public ArmyColorRegionData Accent = new ArmyColorRegionData
        {
            ColorAHex = "#FFD54F", ColorBHex = "#FF8F00"
        };
        public List<ArmyColorUnitOverrideData> UnitOverrides = new List<ArmyColorUnitOverrideData>();

        public static ArmyColorSchemeData CreateDefault()
        {
            return new ArmyColorSchemeData();
        }

        /// <summary>
        /// Falls back to defaults for blank text, a parse exception, a null result or a Version
        /// other than 1, and replaces null regions or a null override list with fresh ones so later
        /// code can dereference them without checks.
        /// </summary>
        public static ArmyColorSchemeData FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return CreateDefault();
            try
            {
                var data = JsonUtility.FromJson<ArmyColorSchemeData>(json);
                if (data == null || data.Version != 1) return CreateDefault();
                if (data.Primary == null) data.Primary = new ArmyColorRegionData();
                if (data.Secondary == null) data.Secondary = new ArmyColorRegionData();
                if (data.Accent == null) data.Accent = new ArmyColorRegionData();
                if (data.UnitOverrides == null) data.UnitOverrides = new List<ArmyColorUnitOverrideData>();
                return data;
            }
            catch (Exception)
            {
                return CreateDefault();
            }
        }

        public string ToJson() => JsonUtility.ToJson(this);

        /// <summary>
        /// Deep copy through a JSON round trip; because it passes through FromJson, the copy is
        /// normalized the same way as loaded data.
        /// </summary>
        public ArmyColorSchemeData Clone() => FromJson(ToJson());

        /// <summary>
        /// Returns the first enabled override whose UnitId matches the enum name exactly, or null;
        /// disabled entries are ignored.
        /// </summary>
        public ArmyColorUnitOverrideData FindOverride(UnitType unit)
        {
            return UnitOverrides.Find(item => item != null && item.Enabled &&
                string.Equals(item.UnitId, unit.ToString(), StringComparison.Ordinal));
        }

        /// <summary>
        /// Finds an override for the unit even if disabled, or appends one, then enables it and
        /// overwrites all three regions with copies of the scheme-wide regions, discarding any
        /// colors it held.
        /// </summary>
        public ArmyColorUnitOverrideData EnsureOverride(UnitType unit)
        {
            var existing = UnitOverrides.Find(item => item != null &&
                string.Equals(item.UnitId, unit.ToString(), StringComparison.Ordinal));
            if (existing == null)
            {
                existing = new ArmyColorUnitOverrideData { UnitId = unit.ToString() };
                UnitOverrides.Add(existing);
            }
            existing.Enabled = true;
            existing.Primary = Primary.Clone();
            existing.Secondary = Secondary.Clone();
            existing.Accent = Accent.Clone();
            return existing;
        }
    }

    /// <summary>
    /// Textures this cache creates are destroyed by Clear and Dispose, so callers must stop using
    /// them after either call.
    /// </summary>
    public sealed class ArmyColorTextureCache : IDisposable
    {
        private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        private readonly Dictionary<string, Texture2D> masks = new Dictionary<string, Texture2D>();
        private Material material;

        public Texture Get(Texture source, UnitType unit, ArmyColorSchemeData scheme,
            int paletteProfile = 0)
        {
            if (source == null || scheme == null || scheme.UseOriginalColors ||
                !ArmyColorUnitCatalog.TryGet(unit, out var definition)) return source;
            Texture2D definitionMask = string.IsNullOrWhiteSpace(definition.MaskResource)
                ? null : LoadMask(definition.MaskResource);
            if (definitionMask == null && !definition.UseProceduralMask) return source;
            EnsureMaterial();
            if (material == null) return source;

            // Per-unit overrides apply only for palette profile 0; any other profile always uses
            // the scheme-wide regions.
            var unitOverride = paletteProfile == 0 ? scheme.FindOverride(unit) : null;
            var primary = unitOverride?.Primary ?? scheme.Primary;
            var secondary = unitOverride?.Secondary ?? scheme.Secondary;
            var accent = unitOverride?.Accent ?? scheme.Accent;
            // The key covers every input that changes the output: source texture id, unit, profile
            // and each region's colors and gradient settings. Editing a scheme therefore yields a
            // new key, and textures for earlier settings stay cached until Clear.
            string cacheKey = source.GetEntityId() + ":" + unit + ":" + paletteProfile + ":" +
                RegionKey(primary) + ":" + RegionKey(secondary) + ":" + RegionKey(accent);
            // A cached texture that has been destroyed compares equal to null under Unity's object
            // equality and is rebuilt.
            if (textures.TryGetValue(cacheKey, out var cached) && cached != null) return cached;

            SetRegion("Primary", primary);
            SetRegion("Secondary", secondary);
            SetRegion("Accent", accent);
            material.SetFloat("_UseMask", definitionMask == null ? 0f : 1f);
            material.SetFloat("_ProceduralProfile", definition.ProceduralMaskProfile);
            material.SetFloat("_PaletteProfile", paletteProfile);
            material.SetTexture("_MaskTex", definitionMask == null
                ? Texture2D.blackTexture : definitionMask);

            // The current render target is saved so the finally block can restore it for any other
            // rendering.
            var previous = RenderTexture.active;
            var temporary = RenderTexture.GetTemporary(source.width, source.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            try
            {
                // A pooled temporary render texture may hold earlier contents, so it is cleared to
                // transparent before the blit draws into it.
                RenderTexture.active = temporary;
                GL.Clear(true, true, Color.clear);
                RenderTexture.active = previous;
                Graphics.Blit(source, temporary, material);

                // ReadPixels copies from the active render target, so the temporary one is made
                // active again.
                RenderTexture.active = temporary;
                var result = new Texture2D(source.width, source.height,
                    TextureFormat.RGBA32, false);
                result.name = "ArmyColors-" + source.name;
                result.filterMode = source.filterMode;
                result.wrapMode = TextureWrapMode.Clamp;
                result.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0,
                    false);
                // Uploads without mipmaps and drops the CPU copy, so the result can no longer be
                // read from script.
                result.Apply(false, true);
                textures[cacheKey] = result;
                return result;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }

        /// <summary>
        /// Destroys only generated textures; masks come from Resources and stay in their own cache.
        /// </summary>
        public void Clear()
        {
            foreach (var texture in textures.Values)
                if (texture != null) UnityEngine.Object.Destroy(texture);
            textures.Clear();
        }

        public void Dispose()
        {
            Clear();
            if (material != null) UnityEngine.Object.Destroy(material);
            material = null;
        }

        private void EnsureMaterial()
        {
            if (material != null) return;
            // If the shader resource is absent, material stays null, Get returns sources unchanged
            // and loading is retried on the next call.
            Shader shader = Resources.Load<Shader>("Shaders/ArmyColorRecolor");
            if (shader != null) material = new Material(shader);
        }

        /// <summary>
        /// Caches by resource path, including a null result, so a missing mask is looked up only
        /// once.
        /// </summary>
        private Texture2D LoadMask(string resource)
        {
            if (!masks.TryGetValue(resource, out var mask))
            {
                mask = Resources.Load<Texture2D>(resource);
                masks[resource] = mask;
            }
            return mask;
        }

        /// <summary>
        /// Sets shader properties named from the prefix, e.g. _PrimaryA, _PrimaryB,
        /// _PrimaryGradient and _PrimaryDirection; a null region gives white colors, no gradient
        /// and direction (0, 1).
        /// </summary>
        private void SetRegion(string prefix, ArmyColorRegionData region)
        {
            material.SetColor("_" + prefix + "A",
                ParseColor(region != null ? region.ColorAHex : null, Color.white));
            material.SetColor("_" + prefix + "B",
                ParseColor(region != null ? region.ColorBHex : null, Color.white));
            material.SetFloat("_" + prefix + "Gradient", region != null && region.Gradient ? 1f : 0f);
            material.SetVector("_" + prefix + "Direction",
                Direction(region != null ? region.GradientDirection : 0));
        }

        private static string RegionKey(ArmyColorRegionData region)
        {
            // Joins the four settings, e.g. "#1976D2/#0D2742/False/0" for a default primary
            // region.
            return region == null ? string.Empty : region.ColorAHex + "/" + region.ColorBHex + "/" +
                region.Gradient + "/" + region.GradientDirection;
        }

        private static Color ParseColor(string hex, Color fallback)
        {
            return ColorUtility.TryParseHtmlString(hex ?? string.Empty, out var color)
                ? color : fallback;
        }

        /// <summary>
        /// Maps the stored direction to a 2D vector: 1 is horizontal, 2 is a diagonal of about unit
        /// length, and any other value, including 0, is vertical.
        /// </summary>
        private static Vector4 Direction(int value)
        {
            switch (value)
            {
                case 1: return new Vector4(1f, 0f, 0f, 0f);
                case 2: return new Vector4(0.707f, 0.707f, 0f, 0f);
                default: return new Vector4(0f, 1f, 0f, 0f);
            }
        }

    }
}
