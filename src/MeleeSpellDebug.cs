/*
 * Diagnostic helpers. WriteMarker appends a timestamped line with the version to a text file in
 * the plugin folder, and Pop floats short white text above the player. Failures are logged as
 * warnings rather than thrown.
 */
using BepInEx;
using Cleverous.ThatHurtModule;
using System;
using System.IO;
using Tableflip;
using UnityEngine;

namespace GarreRel.FateMeleeSpells;

internal static class MeleeSpellDebug
{
    internal const string Version = "0.8.54";
    private static float lastPopTime;
    private static string markerPath;

    internal static void WriteMarker(string note)
    {
        try
        {
            if (markerPath == null)
                markerPath = Path.Combine(Paths.PluginPath ?? Paths.BepInExRootPath, "FATE_MeleeSpells-version.txt");
            File.AppendAllText(markerPath,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  v" + Version + "  " + note + Environment.NewLine);
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning("Could not write the version marker: " + e.Message);
        }
    }

    internal static void Pop(string text)
    {
        try
        {
            // Unscaled time keeps the 0.4 s throttle running while the game is paused. Calls
            // inside the window are dropped, not queued.
            if (Time.unscaledTime - lastPopTime < 0.4f) return;
            Player player = Player.PlayerChar;
            if (player == null) return;
            lastPopTime = Time.unscaledTime;
            ThatHurt.PopText(player.transform.position + Vector3.up * 2.4f,
                text, 1f, ThatHurt.ThatHurtColor.White, 2.5f);
        }
        catch (Exception e)
        {
            MeleeSpellPlugin.Log?.LogWarning("On-screen diagnostic failed: " + e.Message);
        }
    }
}
