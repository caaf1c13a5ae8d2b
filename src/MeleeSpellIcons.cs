/*
 * Loads twelve PNG icons from an assets folder beside the plugin DLL, one spell icon and one
 * scroll icon for each of six melee spells. Each is appended as a Sprite to the game database's
 * sprite array. Load needs an existing FateDB; each result is stored in a ready flag, and a
 * summary line reports which icons loaded. Add checks for an existing sprite by name, so calling
 * Load again adds no duplicates.
 */
using BepInEx.Logging;
using System;
using System.IO;
using Tableflip;
using UnityEngine;

namespace GarreRel.FateMeleeSpells;

/// <summary>
/// Custom inventory icons, added to FateDB.spriteStash under the names the
/// items refer to.
/// </summary>
internal static class MeleeSpellIcons
{
    /// <summary>
    /// Each constant is the sprite name written into the stash. Add also uses it to detect an icon
    /// that is already present.
    /// </summary>
    internal const string DualBladeSpellIcon = "DualBladeSlashIcon";
    internal const string DualBladeScrollIcon = "dualslashscroll";
    internal const string AegisSpellIcon = "AegisShieldIcon";
    internal const string AegisScrollIcon = "aegisshieldscroll";
    internal const string WhirlingSpellIcon = "WhirlingMaelstromIcon";
    internal const string WhirlingScrollIcon = "whirlingmaelstromscroll";
    internal const string PiercingSpellIcon = "PiercingStepIcon";
    internal const string PiercingScrollIcon = "piercingstepscroll";
    internal const string ReturningSpellIcon = "ReturningEdgeIcon";
    internal const string ReturningScrollIcon = "returningedgescroll";
    internal const string ShadowstepSpellIcon = "ShadowstepIcon";
    internal const string ShadowstepScrollIcon = "shadowstepscroll";

    /// <summary>
    /// Each flag is true when its sprite is in the stash after Load, whether it was loaded now or
    /// was already there. It stays false until Load runs.
    /// </summary>
    internal static bool DualBladeSpellReady { get; private set; }
    internal static bool DualBladeScrollReady { get; private set; }
    internal static bool AegisSpellReady { get; private set; }
    internal static bool AegisScrollReady { get; private set; }
    internal static bool WhirlingSpellReady { get; private set; }
    internal static bool WhirlingScrollReady { get; private set; }
    internal static bool PiercingSpellReady { get; private set; }
    internal static bool PiercingScrollReady { get; private set; }
    internal static bool ReturningSpellReady { get; private set; }
    internal static bool ReturningScrollReady { get; private set; }
    internal static bool ShadowstepSpellReady { get; private set; }
    internal static bool ShadowstepScrollReady { get; private set; }

    internal static void Load(FateDB db, ManualLogSource log)
    {
        // With no database nothing is loaded, and every ready flag keeps its previous value.
        if (db == null) return;

        string basePath = Path.Combine(
            Path.GetDirectoryName(typeof(MeleeSpellIcons).Assembly.Location) ?? ".", "assets");

        DualBladeSpellReady = Add(db, log, basePath, "DualBladeSlashIcon.png", DualBladeSpellIcon);
        DualBladeScrollReady = Add(db, log, basePath, "dualslashscroll.png", DualBladeScrollIcon);
        AegisSpellReady = Add(db, log, basePath, "AegisShieldIcon.png", AegisSpellIcon);
        AegisScrollReady = Add(db, log, basePath, "aegisshieldscroll.png", AegisScrollIcon);
        WhirlingSpellReady = Add(db, log, basePath, "WhirlingMaelstromIcon.png", WhirlingSpellIcon);
        WhirlingScrollReady = Add(db, log, basePath, "whirlingmaelstromscroll.png", WhirlingScrollIcon);
        PiercingSpellReady = Add(db, log, basePath, "PiercingStepIcon.png", PiercingSpellIcon);
        PiercingScrollReady = Add(db, log, basePath, "piercingstepscroll.png", PiercingScrollIcon);
        ReturningSpellReady = Add(db, log, basePath, "ReturningEdgeIcon.png", ReturningSpellIcon);
        ReturningScrollReady = Add(db, log, basePath, "returningedgescroll.png", ReturningScrollIcon);
        ShadowstepSpellReady = Add(db, log, basePath, "ShadowstepIcon.png", ShadowstepSpellIcon);
        ShadowstepScrollReady = Add(db, log, basePath, "shadowstepscroll.png", ShadowstepScrollIcon);

        // Logged once per Load, together with the folder searched, so an absent file is easy to
        // locate.
        log?.LogInfo("Custom art: Dual Blade Slash spell " + Loaded(DualBladeSpellReady) + ", scroll " + Loaded(DualBladeScrollReady) +
            "; Parry spell " + Loaded(AegisSpellReady) + ", scroll " + Loaded(AegisScrollReady) +
            "; Spinning Maelstrom spell " + Loaded(WhirlingSpellReady) + ", scroll " + Loaded(WhirlingScrollReady) +
            "; Piercing Step spell " + Loaded(PiercingSpellReady) + ", scroll " + Loaded(PiercingScrollReady) +
            "; Returning Throw spell " + Loaded(ReturningSpellReady) + ", scroll " + Loaded(ReturningScrollReady) +
            "; Shadowstep spell " + Loaded(ShadowstepSpellReady) + ", scroll " + Loaded(ShadowstepScrollReady) +
            " (" + basePath + ")");
    }

    private static string Loaded(bool ready)
    {
        return ready ? "loaded" : "missing";
    }

    private static bool Add(FateDB db, ManualLogSource log, string directory, string file, string name)
    {
        try
        {
            if (db.spriteStash != null)
                foreach (Sprite existing in db.spriteStash)
                    if (existing != null && string.Equals(existing.name, name, StringComparison.Ordinal)) return true;

            string path = Path.Combine(directory, file);
            if (!File.Exists(path)) { log?.LogWarning("Icon asset not found: " + path); return false; }

            // LoadImage replaces the 2x2 size with the image's own dimensions; mipmaps are off.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
            { log?.LogWarning("Could not decode icon: " + path); return false; }

            texture.name = name;
            // Clamp stops edge pixels bleeding in from the opposite side when the icon is scaled.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;

            Sprite[] stash = db.spriteStash ?? new Sprite[0];
            // The array is rebuilt one element larger with the new sprite last, so existing
            // indices in the stash do not move.
            Sprite[] grown = new Sprite[stash.Length + 1];
            Array.Copy(stash, grown, stash.Length);
            grown[stash.Length] = sprite;
            db.spriteStash = grown;
            log?.LogInfo("Icon loaded: " + name + " (" + texture.width + "x" + texture.height + ")");
            return true;
        }
        catch (Exception e)
        {
            // An unreadable file or other failure leaves that icon unloaded without stopping the
            // remaining ones.
            log?.LogWarning("Could not load icon " + file + ": " + e.Message);
            return false;
        }
    }
}
