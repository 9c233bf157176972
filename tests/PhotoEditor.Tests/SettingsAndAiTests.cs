/*
 * Checks that Cfg values survive a forced reload and that AiParts counts model files of the wrong
 * length as absent in its ready flags and missing-byte totals.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

public class SettingsAndAiTests
{
    [Fact]
    public void CfgValueSurvivesReload()
    {
        // A fresh GUID in the key keeps this test from reading values stored by earlier runs.
        string key = "TestKey" + Guid.NewGuid().ToString("N");
        Cfg.Set(key, 42);
        Cfg.Set(key + "s", "a=b");
        // Setting the private static "data" field to null by reflection makes the next reads start
        // without the values held in memory.
        typeof(Cfg).GetField("data", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Assert.Equal(42, Cfg.GetInt(key, 0));
        Assert.Equal("a=b", Cfg.GetStr(key + "s", ""));
        Assert.Equal(42, Cfg.Load()[key]);
        // The stored string "a=b" is not a number, so GetInt returns the default 7.
        Assert.Equal(7, Cfg.GetInt(key + "s", 7));
    }

    [Fact]
    public void AiPartsCountsWrongSizedModelsAsMissing()
    {
        Directory.CreateDirectory(AiParts.Dir);
        string lama = Path.Combine(AiParts.Dir, "lama_fp32.onnx");
        string dn = Path.Combine(AiParts.Dir, "scunet_color_real_psnr.onnx");
        try
        {
            File.WriteAllBytes(lama, new byte[10]);
            // Both files are written with lengths the checks treat as wrong, and both ready flags
            // stay false. Subtracting MissingBytes with nothing requested leaves only the bytes
            // for the chosen parts, and the length written for the second file still counts toward
            // its total.
            using (var f = File.Create(dn)) f.SetLength(3798678L);
            Assert.False(AiParts.LamaReady);
            Assert.False(AiParts.DnReady);
            long none = AiParts.MissingBytes(false, false);
            Assert.Equal(208044816L, AiParts.MissingBytes(true, false) - none);
            Assert.Equal(3798678L + 73138176L, AiParts.MissingBytes(false, false, false, true) - none);
        }
        finally { File.Delete(lama); File.Delete(dn); }
    }
}
