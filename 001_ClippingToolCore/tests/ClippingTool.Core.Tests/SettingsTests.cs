/*
 * Checks that Normalize clamps and reformats settings and that SettingsStore round-trips them and
 * falls back to defaults on a damaged file. It joins the "environment" collection because it
 * redirects XDG_CONFIG_HOME.
 */
using ClippingTool.Models;
using ClippingTool.Services;

namespace ClippingTool.Core.Tests;

[Collection("environment")]
public sealed class SettingsTests
{
    [Fact]
    public void NormalizeBringsTypedAndLoadedValuesIntoRange()
    {
        // Every value here is out of range or badly formatted.
        var settings = new AppSettings
        {
            ImageHotkey = "Q", MotionHotkey = "ctrl + shift + 5", MotionOutput = "webm", MaxDurationSeconds = 99,
            Fps = 500, ScaleWidth = 5, SaveFolder = "  /tmp/clips ", ChromeColor = "8cd1aa",
        };
        settings.Normalize();
        // "Q" lacks a modifier, so the default returns; webm becomes gif; 99 s, 500 fps and width
        // 5 clamp to 15, 60 and 64; the folder is trimmed and the color gains # and upper case.
        Assert.Equal((AppSettings.DefaultImageHotkey, "Ctrl+Shift+5", "gif", 15, 60, 64, "/tmp/clips", "#8CD1AA"),
            (settings.ImageHotkey, settings.MotionHotkey, settings.MotionOutput, settings.MaxDurationSeconds,
                settings.Fps, settings.ScaleWidth, settings.SaveFolder, settings.ChromeColor));

        // MP4 is lower-cased; -3 s becomes 0, 0 fps becomes 1, width 99999 becomes 3840, and an
        // unknown color name gives the default.
        settings = new AppSettings { MotionOutput = "MP4", MaxDurationSeconds = -3, Fps = 0, ScaleWidth = 99999, ChromeColor = "green" };
        settings.Normalize();
        Assert.Equal(("mp4", 0, 1, 3840, ChromeAccent.Default), (settings.MotionOutput, settings.MaxDurationSeconds, settings.Fps, settings.ScaleWidth, settings.ChromeColor));
        Assert.True(settings.RecordsUntilStopped);
        // Unparsable hex gives the color 8C D1 54.
        Assert.Equal(new ClippingTool.Geometry.RgbColor(0x8C, 0xD1, 0x54), ChromeAccent.Parse("#zzzzzz"));
    }

    [Fact]
    public void StoreRoundTripsAndADamagedFileGivesDefaults()
    {
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var root = Directory.CreateTempSubdirectory("clipfrog-settings-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        try
        {
            SettingsStore.Save(new AppSettings { ImageHotkey = "Super+F9", MotionOutput = "mp4", MaxDurationSeconds = 0, Fps = 24, SaveFolder = "/x y", ShowUpdatePopup = false });
            var loaded = SettingsStore.Load();
            Assert.Equal(("Super+F9", "mp4", 0, 24, "/x y", false), (loaded.ImageHotkey, loaded.MotionOutput, loaded.MaxDurationSeconds, loaded.Fps, loaded.SaveFolder, loaded.ShowUpdatePopup));

            // A cut-off JSON file yields default values, not an exception.
            File.WriteAllText(Path.Combine(root, "ClipFrog", "settings.json"), "{ \"Fps\": 24, ");
            Assert.Equal(new AppSettings().Fps, SettingsStore.Load().Fps);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            Directory.Delete(root, recursive: true);
        }
    }
}
