/*
 * Loads the four HUD textures embedded in the assembly as PNG resources and exposes them as static
 * properties until Dispose destroys them. Load must run before anything reads the properties. A
 * missing or undecodable resource throws, and Plugin.Awake catches it. The decoder is bound by
 * reflection to the three-argument LoadImage overload, so a missing overload surfaces as an
 * exception when the class is first used.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace GetUpUCoward;

internal static class HudIcons
{
    private static readonly Func<Texture2D, byte[], bool, bool> LoadPng =
        (Func<Texture2D, byte[], bool, bool>)Delegate.CreateDelegate(
            typeof(Func<Texture2D, byte[], bool, bool>),
            typeof(ImageConversion).GetMethod(nameof(ImageConversion.LoadImage),
                new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }) ??
            throw new MissingMethodException("Unity ImageConversion.LoadImage(byte[]) is unavailable."));
    internal static Texture2D Downed { get; private set; }
    internal static Texture2D Revive { get; private set; }
    internal static Texture2D GiveUp { get; private set; }
    internal static Texture2D Frame { get; private set; }

    internal static void Load()
    {
        Downed = Read("downed");
        Revive = Read("revive");
        GiveUp = Read("give-up");
        Frame = Read("norse-frame");
        Plugin.Log.LogInfo("Loaded 3 embedded ImageGen HUD icons and the Norse HUD frame.");
    }

    private static Texture2D Read(string name)
    {
        // With this namespace, the name "downed" resolves to GetUpUCoward.Icons.downed.png.
        string resource = $"{typeof(Plugin).Namespace}.Icons.{name}.png";
        using Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream(resource) ??
            throw new InvalidOperationException("Missing embedded HUD icon: " + resource);
        using MemoryStream copy = new();
        // The stream is copied to memory because the decoder takes a whole byte array.
        stream.CopyTo(copy);
        // A 2x2 placeholder that LoadImage resizes to the PNG's size. HideAndDontSave keeps it out
        // of the hierarchy, out of scene saves and away from unused-asset unloading, so it lives
        // until Dispose.
        Texture2D image = new(2, 2, TextureFormat.RGBA32, false)
        {
            name = $"{typeof(Plugin).Namespace}.{name}",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        // The final true is markNonReadable, which frees the CPU-side pixel copy after upload.
        if (LoadPng(image, copy.ToArray(), true)) return image;

        // The placeholder is destroyed on a failed decode so it does not leak before the
        // exception.
        UnityEngine.Object.Destroy(image);
        throw new InvalidOperationException("Could not decode HUD icon: " + resource);
    }

    /// <summary>
    /// Each texture is null-checked, so Dispose is also safe after a Load that failed partway, as
    /// in Plugin's error path.
    /// </summary>
    internal static void Dispose()
    {
        if (Downed != null) UnityEngine.Object.Destroy(Downed);
        if (Revive != null) UnityEngine.Object.Destroy(Revive);
        if (GiveUp != null) UnityEngine.Object.Destroy(GiveUp);
        if (Frame != null) UnityEngine.Object.Destroy(Frame);
        Frame = null;
        GiveUp = null;
        Revive = null;
        Downed = null;
    }
}
