using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests
{
    [Fact]
    public void OpensItsWindowWithArtwork()
    {
        using (var form = (Form)Activator.CreateInstance(typeof(Launcher), true))
        {
            form.Show();
            Application.DoEvents();
            Assert.True(form.IsHandleCreated);
            var artwork = (Image)typeof(Launcher).GetField("artwork", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Assert.True(artwork.Width > 1400 && artwork.Height > 1000);
        }
    }

    [Fact]
    public void GameSettingsReadOnlyThirtyByteConfigAndRewriteTheirTwoFields()
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, new byte[29]);
        Assert.Throws<InvalidDataException>(() => GameSettings.ReadConfig(path));
        var original = new byte[30];
        for (int i = 0; i < 30; i++) original[i] = (byte)(100 + i);
        File.WriteAllBytes(path, original);
        var updated = GameSettings.UpdateConfig(GameSettings.ReadConfig(path), 9, true);
        for (int i = 0; i < 30; i++)
            if (i == 2) Assert.Equal(9, BitConverter.ToInt16(updated, 2));
            else if (i == 18) Assert.Equal(1, BitConverter.ToInt16(updated, 18));
            else if (i != 3 && i != 19) Assert.Equal(original[i], updated[i]);
        Assert.Equal(0, BitConverter.ToInt16(GameSettings.UpdateConfig(updated, 9, false), 18));
        File.Delete(path);
    }
}
