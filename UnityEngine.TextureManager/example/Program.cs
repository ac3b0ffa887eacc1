/*
 * Sets each configurable texture manager value (URL root, current group, maximum downloads,
 * maximum retries) and reads it straight back, so each printed line shows what was kept. The two
 * pre-download calls, one for a GameObject and one for a Texture2D, print only whether an
 * operation object came back.
 */
using System;
using UnityEngine;
using UnityEngine.TextureManager;

// Asks the platform's texture manager every question it answers and prints the replies.
public static class Program
{
    public static void Main()
    {
        Console.WriteLine("in use: " + TextureManager.GetUseTextureManager());
        TextureManager.SetUrlRoot("textures/");
        Console.WriteLine("url root: \"" + TextureManager.GetUrlRoot() + "\"");
        Console.WriteLine("pre-download object: " + (TextureManager.PreDownloadTextureAsync(new GameObject("Crate")) == null ? "no operation" : "operation"));
        Console.WriteLine("pre-download texture: " + (TextureManager.PreDownloadTextureAsync(new Texture2D(4, 4)) == null ? "no operation" : "operation"));
        TextureManager.SetCurrentGroup(2);
        Console.WriteLine("current group: " + TextureManager.GetCurrentGroup());
        TextureManager.SetMaxDownloadCount(8);
        Console.WriteLine("max downloads: " + TextureManager.GetMaxDownloadCount());
        TextureManager.SetMaxDownloadRetryCount(3);
        Console.WriteLine("max retries: " + TextureManager.GetMaxDownloadRetryCount());
        TextureFormatGroup[] groups = TextureManager.GetTextureFormatGroups();
        Console.WriteLine("format groups: " + (groups == null ? "none" : groups.Length.ToString()));
        // A default TextureFormatGroup shows the zero values: its name is null, printed as "null",
        // and its format is the enum's default.
        TextureFormatGroup group = default;
        Console.WriteLine("empty group: name " + (group.name ?? "null") + ", format " + group.format);
    }
}
