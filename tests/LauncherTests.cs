/*
 * Exercises the launcher window, the thirty-byte config editor, the client updater and account
 * registration, reaching private members of Launcher by reflection through Field and Register. The
 * updater tests all read the folder named by STUB_CLIENT as the source of client files, and some
 * add or change files in it, so parallel test runs are turned off for the assembly. Each install
 * goes to a fresh temp folder, and Install blocks on the async update while collecting its
 * progress messages. Registration needs a shown form and pumps Windows messages until its task
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests
{
    [Fact]
    public void OpensItsWindowWithArtwork()
    {
        // Passing true to Activator lets the test build Launcher even when its constructor is not
        // public.
        using (var form = (Form)Activator.CreateInstance(typeof(Launcher), true))
        {
            form.Show();
            // DoEvents processes the pending messages, so the window's handle and load work exist
            // before the asserts run.
            Application.DoEvents();
            Assert.True(form.IsHandleCreated);
            var artwork = Field<Image>(form, "artwork");
            Assert.True(artwork.Width > 1400 && artwork.Height > 1000);
        }
    }

    [Fact]
    public void GameSettingsReadOnlyThirtyByteConfigAndRewriteTheirTwoFields()
    {
        var path = Path.GetTempFileName();
        // A 29-byte file is one byte short of the required thirty, so ReadConfig must throw.
        File.WriteAllBytes(path, new byte[29]);
        Assert.Throws<InvalidDataException>(() => GameSettings.ReadConfig(path));
        var original = new byte[30];
        // The values 100 to 129 make every byte distinct, so a stray write at any offset would
        // show up.
        for (int i = 0; i < 30; i++) original[i] = (byte)(100 + i);
        File.WriteAllBytes(path, original);
        var updated = GameSettings.UpdateConfig(GameSettings.ReadConfig(path), 9, true);
        // The 16-bit value at offsets 2 and 3 must become 9, and the one at 18 and 19 must become
        // 1 for true. Every other byte must stay as read. Offsets 3 and 19 are skipped because
        // ToInt16 already checks them as the upper halves.
        for (int i = 0; i < 30; i++)
            if (i == 2) Assert.Equal(9, BitConverter.ToInt16(updated, 2));
            else if (i == 18) Assert.Equal(1, BitConverter.ToInt16(updated, 18));
            else if (i != 3 && i != 19) Assert.Equal(original[i], updated[i]);
        // Passing false writes 0 into the same field, taking it from 1 back to 0.
        Assert.Equal(0, BitConverter.ToInt16(GameSettings.UpdateConfig(updated, 9, false), 18));
        File.Delete(path);
    }

    /// <summary>
    /// If the variable is missing, the fallback is a hint rather than a folder, so the tests that
    /// read from it cannot pass.
    /// </summary>
    static readonly string Client = Environment.GetEnvironmentVariable("STUB_CLIENT") ?? "run the tests inside stubs/run";

    static string Install(string folder, List<string> messages)
    {
        // Blocks on the async Update, passes messages.Add as the progress callback, and returns
        // the path of the installed executable.
        return ClientUpdater.Update(folder, messages.Add).GetAwaiter().GetResult();
    }

    [Fact]
    public void PlayInstallsTheClientThenReplacesOnlyWhatChanged()
    {
        var folder = Path.Combine(Path.GetTempPath(), "client-" + Guid.NewGuid().ToString("N"));
        var messages = new List<string>();
        Assert.Equal(Path.Combine(folder, "WELVEREN.exe"), Install(folder, messages));
        // Substring drops the source root and its separator, so each source file is compared byte
        // for byte with the same relative path in the install.
        foreach (var file in Directory.GetFiles(Client, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(folder, file.Substring(Client.Length + 1))));
        // Writes 10 into the installed Config.bin, so the second install must leave the edited
        // file in place.
        var players = GameSettings.UpdateConfig(GameSettings.ReadConfig(Path.Combine(folder, "Config.bin")), 10, false);
        File.WriteAllBytes(Path.Combine(folder, "Config.bin"), players);
        // Appending to main.ui in the source makes it the only changed file, so the update reports
        // it as 1 of 1.
        File.AppendAllText(Path.Combine(Client, "UI", "main.ui"), "v2");
        messages.Clear();
        Install(folder, messages);
        Assert.Contains("Atualizando 1/1: UI/main.ui", messages);
        Assert.Equal(File.ReadAllText(Path.Combine(Client, "UI", "main.ui")), File.ReadAllText(Path.Combine(folder, "UI", "main.ui")));
        Assert.Equal(players, File.ReadAllBytes(Path.Combine(folder, "Config.bin")));
    }

    [Fact]
    public void MoreThanAHundredPendingFilesComeThroughTheArchive()
    {
        var bulk = Path.Combine(Client, "Mesh", "bulk");
        Directory.CreateDirectory(bulk);
        // Writing 101 new files puts more than a hundred files in the pending set.
        for (int i = 0; i < 101; i++) File.WriteAllText(Path.Combine(bulk, i + ".msh"), "mesh " + i);
        try
        {
            var folder = Path.Combine(Path.GetTempPath(), "client-" + Guid.NewGuid().ToString("N"));
            var messages = new List<string>();
            Install(folder, messages);
            Assert.Contains("Preparando instalação...", messages);
            // No per-file "Atualizando" message may appear, so the files must come through the
            // archive path.
            Assert.DoesNotContain(messages, m => m.StartsWith("Atualizando "));
            Assert.Equal("mesh 100", File.ReadAllText(Path.Combine(folder, "Mesh", "bulk", "100.msh")));
        }
        finally { Directory.Delete(bulk, true); }
    }

    [Fact]
    public void ValidateRefusesAPathThatLeavesTheInstallation()
    {
        var hash = new string('a', 64);
        var manifest = new ClientManifest { schema = 1, version = "1", executable = "WELVEREN.exe", archive = "packages/" + hash + ".zip", archiveSha256 = hash, archiveSize = 1,
            files = new List<ClientFile> { new ClientFile { path = "WELVEREN.exe", sha256 = hash, size = 1 } } };
        var root = Path.GetTempPath();
        // A manifest whose only file lies inside the root passes validation.
        ClientUpdater.Validate(manifest, root);
        // Resolving "Mesh/../../outside.bin" climbs one level above the root, so Validate must
        // throw.
        manifest.files.Add(new ClientFile { path = "Mesh/../../outside.bin", sha256 = hash, size = 1 });
        Assert.Throws<InvalidDataException>(() => ClientUpdater.Validate(manifest, root));
    }

    static T Field<T>(Form form, string name)
    {
        return (T)typeof(Launcher).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    /// <summary>
    /// Fills the form's fields and runs Register as its button does, pumping messages until it ends;
    /// true when it ended at once, without asking the portal.
    /// </summary>
    static bool Register(Form form, string login, string password, string confirmation)
    {
        Field<TextBox>(form, "login").Text = login;
        Field<TextBox>(form, "password").Text = password;
        Field<TextBox>(form, "confirmation").Text = confirmation;
        var task = (Task)typeof(Launcher).GetMethod("Register", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
        var atOnce = task.IsCompleted;
        // Sleeps 10 ms between rounds and gives up after 30 seconds, so continuations posted back
        // to the UI thread still get to run.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); !task.IsCompleted && DateTime.UtcNow < deadline; System.Threading.Thread.Sleep(10)) Application.DoEvents();
        // One more pump applies any label updates that were queued as the task finished.
        Application.DoEvents();
        Assert.True(task.IsCompleted);
        return atOnce;
    }

    [Fact]
    public void CreateMyAccountShowsThePortalsAnswer()
    {
        using (var form = (Form)Activator.CreateInstance(typeof(Launcher), true))
        {
            form.Show();
            var result = Field<Label>(form, "result");
            // Gives a new ten-character login on each run, so the first registration finds it
            // free.
            var login = "u" + Guid.NewGuid().ToString("N").Substring(0, 9);
            Register(form, login, "Senha#123", "Senha#123");
            Assert.Equal("Conta " + login + " criada. Bem-vindo ao WELVEREN!", result.Text);
            Assert.Equal(Color.LightGreen, result.ForeColor);
            Assert.Equal("", Field<TextBox>(form, "password").Text + Field<TextBox>(form, "confirmation").Text);
            // The test expects the upper-case form of the same login to count as already taken.
            Register(form, login.ToUpperInvariant(), "Outra#456", "Outra#456");
            Assert.Equal("Este login já está em uso. Escolha outro.", result.Text);
            Assert.Equal(Color.LightSalmon, result.ForeColor);
            // Changing the first letter rules out a taken login, so the mismatched confirmation
            // alone must make Register finish at once.
            Assert.True(Register(form, "v" + login.Substring(1), "Senha#123", "Senha#124"));
            Assert.Equal("Confira o login e as senhas. Elas devem ser iguais.", result.Text);
        }
    }
}
