/*
 * Checks that the TextureManager reports itself unused, ignores every setter and returns fixed
 * answers, and that a format group's number passes through unchanged.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.TextureManager;
using Xunit;

public class TextureManagerTests
{
    [Fact]
    public void ReportsNotInUseAndKeepsItsFixedAnswers()
    {
        Assert.False(TextureManager.GetUseTextureManager());
        // None of these setters has any effect: the getters below still return "", −1, 0 and 0.
        TextureManager.SetUrlRoot("textures/");
        TextureManager.SetCurrentGroup(3);
        TextureManager.SetMaxDownloadCount(8);
        TextureManager.SetMaxDownloadRetryCount(2);
        Assert.Equal("", TextureManager.GetUrlRoot());
        Assert.Equal(-1, TextureManager.GetCurrentGroup());
        Assert.Equal(0, TextureManager.GetMaxDownloadCount());
        Assert.Equal(0, TextureManager.GetMaxDownloadRetryCount());
        Assert.Null(TextureManager.PreDownloadTextureAsync(new Texture2D(2, 2)));
        Assert.Null(TextureManager.GetTextureFormatGroups());
    }

    [Fact]
    public void FormatGroupPassesAnUnnamedNumberThrough()
    {
        object group = new TextureFormatGroup();
        // Reflection writes 99 into the private field, which no public member can set.
        typeof(TextureFormatGroup).GetField("m_Format", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(group, 99);
        Assert.Equal(99, (int)((TextureFormatGroup)group).format);
        // The cast returns 99 unchanged even though it is not a defined member, so the property
        // does no validation.
        Assert.False(System.Enum.IsDefined(typeof(TextureMultiFormat), ((TextureFormatGroup)group).format));
    }
}
