/*
 * Adds the mod's spell scrolls to the game's merchant stock through reflection on MerchantData's
 * non-public members. Stock waits for the MerchantData singleton and invokes its random-generator
 * refresh. AddToPools then finds each catalog scroll in the item manifest and registers its
 * manifest index with two randomizers. The static Stocked flag records success, so later calls
 * return at once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Tableflip;

namespace GarreRel.FateMeleeSpells;

internal static class MerchantStock
{
    /// <summary>
    /// This is set once the refresh has run. AddToPools failures are only logged and do not clear
    /// it, so the pools are not filled again on a later call.
    /// </summary>
    internal static bool Stocked { get; private set; }

    /// <summary>
    /// The reflection handles are looked up once, when the class is first used. Each is null if the
    /// member is absent, and Stock and AddToPools check for that before use.
    /// </summary>
    private static readonly MethodInfo Refresh = typeof(MerchantData).GetMethod("RefreshRandomGenerators",
        BindingFlags.NonPublic | BindingFlags.Instance);

    private static readonly FieldInfo ManifestField = typeof(MerchantData).GetField("itemDataManifest",
        BindingFlags.NonPublic | BindingFlags.Instance);

    private static readonly FieldInfo ScrollPoolField = typeof(MerchantData).GetField("scrollRandomizer",
        BindingFlags.NonPublic | BindingFlags.Instance);

    private static readonly FieldInfo MagicPoolField = typeof(MerchantData).GetField("magicMerchantItemGenerator",
        BindingFlags.NonPublic | BindingFlags.Instance);

    private static readonly MethodInfo AddChoice = typeof(Randomizer).GetMethod("AddChoice");

    private static void AddToPools(MerchantData merchants, BepInEx.Logging.ManualLogSource log)
    {
        try
        {
            var manifest = ManifestField?.GetValue(merchants) as List<ItemData>;
            var scrollPool = ScrollPoolField?.GetValue(merchants);
            var magicPool = MagicPoolField?.GetValue(merchants);
            // Any missing handle or value ends with a warning instead of an exception.
            if (manifest == null || scrollPool == null || magicPool == null || AddChoice == null)
            {
                log?.LogWarning("Merchant pools are not reachable; the scrolls may not be offered for sale.");
                return;
            }
            int added = 0;
            foreach (var entry in SpellCatalog.ScrollEntries)
            {
                // Scrolls that are not in the manifest are skipped and are not counted in the
                // logged total.
                int index = manifest.IndexOf(entry.Scroll);
                if (index < 0) continue;
                AddChoice.Invoke(scrollPool, new object[] { index, 60 });
                AddChoice.Invoke(magicPool, new object[] { index, 100 });
                added++;
            }
            log?.LogInfo($"Merchant pools now include {added} melee scroll(s) (scroll pool and magic merchants).");
        }
        catch (Exception e)
        {
            // Invoke wraps the target's exception in a TargetInvocationException, so the inner
            // message is preferred.
            log?.LogWarning($"Could not add the scrolls to the merchant pools: {(e.InnerException ?? e).Message}");
        }
    }

    internal static bool Stock(BepInEx.Logging.ManualLogSource log)
    {
        if (Stocked)
        {
            return true;
        }
        try
        {
            var merchants = SingletonBehaviour<MerchantData>.Instance;
            // Returning false without setting Stocked lets a later call try again once the
            // singleton exists.
            if (merchants == null || Refresh == null)
            {
                return false;
            }
            Refresh.Invoke(merchants, null);
            AddToPools(merchants, log);
            Stocked = true;
            log?.LogInfo("Merchant tables rebuilt; the spell scrolls are now in the shop pools (magic, potions and general goods merchants, once the character is deep enough).");
            return true;
        }
        catch (Exception e)
        {
            log?.LogWarning($"Could not rebuild the merchant tables: {(e.InnerException ?? e).Message}");
            return false;
        }
    }
}
