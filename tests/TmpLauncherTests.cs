/*
 * Drives the WelveTro Engine and the Program command line against a signed update channel. Update
 * fetches and verifies the channel, installs a version under versions/, records it in
 * launcher-state.json, and returns its folder. Play then starts the installed client. StandInKey
 * hands Engine only the public part of the key in stubs/publisher.xml, and Run captures standard
 * error while expecting exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using WelveTro;
using Xunit;

public class TmpLauncherTests
{
    const string Channel = "https://updates.example/channels/beta.json";

    /// <summary>The public half of stubs/publisher.xml, the stand-in key that signs the stand-in channel.</summary>
    static string StandInKey()
    {
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "stubs", "publisher.xml"))) folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
        // ToXmlString(false) exports only the public parameters.
        using (var rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(File.ReadAllText(Path.Combine(folder, "stubs", "publisher.xml"))); return rsa.ToXmlString(false); }
    }

    static string Fresh()
    {
        return Path.Combine(Path.GetTempPath(), "tmp-launcher-" + Guid.NewGuid().ToString("N"));
    }

    static string Run(params string[] args)
    {
        // Restoring the saved Console.Error in finally keeps later output on the real stream even
        // when the assert fails.
        var error = new StringWriter(); var saved = Console.Error;
        Console.SetError(error);
        try { Assert.Equal(1, Program.Main(args)); }
        finally { Console.SetError(saved); }
        return error.ToString();
    }

    [Fact]
    public void AnswersWrongArgumentsWithUsage()
    {
        Assert.StartsWith("Uso: update", Run("install"));
    }

    [Fact]
    public void UpdateInstallsAVersionThatPlayStarts()
    {
        var folder = Fresh(); var messages = new List<string>();
        var engine = new Engine(folder, StandInKey(), (text, percent) => messages.Add(text));
        var version = engine.Update(Channel);
        var state = Engine.Json.Deserialize<State>(File.ReadAllText(Path.Combine(folder, "launcher-state.json")));
        Assert.StartsWith("versions/", state.active);
        Assert.Equal(Path.Combine(folder, state.active), version);
        Assert.Contains(messages, m => m.StartsWith("Baixando WELVEREN.exe"));
        messages.Clear();
        // A second update of the same version downloads nothing and emits only the two check
        // messages.
        Assert.Equal(version, engine.Update(Channel));
        Assert.Equal(new[] { "Verificando versão e assinatura...", "Instalação verificada. Pronto para jogar." }, messages);
        engine.Play();
        Assert.Equal(7040, new FileInfo(Path.Combine(version, "serverlist.bin")).Length);
        Assert.Equal(143, new FileInfo(Path.Combine(version, "sn.bin")).Length);
        var log = Path.Combine(version, "started.log");
        // Polls up to 300 times at 100 ms, about 30 seconds, for the started client to write
        // started.log.
        for (int i = 0; i < 300 && !File.Exists(log); i++) Thread.Sleep(100);
        Assert.StartsWith(version, File.ReadAllText(log));
    }

    [Fact]
    public void OnlyTheTrustedKeysUnchangedPayloadIsAccepted()
    {
        var folder = Fresh();
        var engine = new Engine(folder, StandInKey(), null);
        var bytes = Engine.Fetch(Channel, 8388608);
        string hash;
        Assert.Equal("welveren-tmp", engine.Verify(bytes, out hash).project);
        var envelope = Engine.Json.Deserialize<Envelope>(Encoding.UTF8.GetString(bytes));
        // Changes the decoded payload text but keeps the old signature, so Verify must reject it.
        envelope.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(envelope.payload)).Replace("localhost", "127.0.0.2")));
        var changed = Encoding.UTF8.GetBytes(Engine.Json.Serialize(envelope));
        Assert.StartsWith("A assinatura do manifesto é inválida", Assert.ThrowsAny<Exception>(() => engine.Verify(changed, out hash)).Message);
        var saved = Path.Combine(folder, "beta.json");
        File.WriteAllBytes(saved, bytes);
        // The command line must also refuse the saved, unchanged channel file with the same
        // message.
        Assert.StartsWith("A assinatura do manifesto é inválida", Run("verify", saved, folder));
    }

    [Fact]
    public void UpdateRefusesASequenceLowerThanTheRecordedOne()
    {
        var folder = Fresh();
        var engine = new Engine(folder, StandInKey(), null);
        engine.Update(Channel);
        var path = Path.Combine(folder, "launcher-state.json");
        var state = Engine.Json.Deserialize<State>(File.ReadAllText(path));
        // Raising the recorded sequence above the channel's makes the channel look older, so
        // Update must refuse it.
        state.highestSequence++;
        File.WriteAllText(path, Engine.Json.Serialize(state));
        Assert.StartsWith("Uma versão antiga foi recusada", Assert.ThrowsAny<Exception>(() => engine.Update(Channel)).Message);
    }
}
