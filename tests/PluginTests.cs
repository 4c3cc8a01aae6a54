/*
 * Tests a plug-in in two ways: in this process, where the static Game class starts the plug-in
 * once and builds the main object with its scene and item database, and in a child process, where
 * each Example runs the example program under dotnet in a temporary folder and reads its output
 * lines. In-process tests share the plug-in's static state, so parallel test runs are turned off
 * for the assembly. Network tests use real loopback sockets, and Game.Until polls for results that
 * arrive later. Example tests drive the child by rewriting its settings file and waiting for its
 * log lines.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalveMex.Tests;

// The plug-in, loaded once for every test as the example loads it, from no settings file.
static class Game
{
    public static readonly string ConfigFile = Path.Combine(Paths.ConfigPath, "Ixdefen.TalveMex.cfg");
    public static readonly ConfigEntry<TalveMexPlugin.Toggle> Locked;

    /// <summary>
    /// Runs on the first use of any Game member, which is why some tests touch Game.Locked before
    /// using the plug-in.
    /// </summary>
    static Game()
    {
        // With no file present, the plug-in writes its defaults, and the first test checks that
        // output.
        if (File.Exists(ConfigFile)) File.Delete(ConfigFile);
        // The plug-in starts before the components are added, so any patches it applies are in
        // place when each component's Awake runs on being added.
        Chainloader.Start(typeof(TalveMexPlugin).Assembly);
        GameObject main = new("_GameMain");
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        // Binding the same section and key returns the entry the plug-in already registered, so
        // the default given here does not replace its value.
        Locked = Chainloader.ManagerObject.GetComponent<TalveMexPlugin>()!.Config
            .Bind("1 - General", "Lock Configuration", TalveMexPlugin.Toggle.On);
    }

    /// <summary>
    /// Polls every 20 ms for up to 20 s, then asserts once more, so a timeout fails the test.
    /// </summary>
    public static void Until(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(20);
        Assert.True(condition());
    }
}

// The example as its users run it, in a folder of its own: its lines, its settings file and its input.
sealed class Example : IDisposable
{
    /// <summary>
    /// The example runs in this folder, so its settings land under BepInEx/config here, and Dispose
    /// deletes the folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    readonly Process process;
    /// <summary>
    /// Carries lines from the asynchronous output handler to WaitFor.
    /// </summary>
    readonly BlockingCollection<string> lines = new();

    public Example(string arguments, string? settings = null)
    {
        if (settings != null) Save(settings);
        process = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{Path.Combine(AppContext.BaseDirectory, "example.dll")}\" {arguments}")
            { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true })!;
        process.OutputDataReceived += (_, e) =>
        {
            // Null data marks the end of the output stream.
            if (e.Data != null) lines.Add(e.Data);
        };
        process.BeginOutputReadLine();
    }

    public string ConfigFile => Path.Combine(folder, "BepInEx", "config", "Ixdefen.TalveMex.cfg");

    // Written beside the file and renamed onto it, as some editors save.
    public void Save(string settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        File.WriteAllText(ConfigFile + ".tmp", settings);
        // The rename replaces the file in one step, so the example never reads a partly written
        // file.
        File.Move(ConfigFile + ".tmp", ConfigFile, true);
    }

    public string WaitFor(string text)
    {
        // Lines are taken off as they are read, so a line skipped by one call is gone for the
        // next, and calls must follow output order. The 30 s limit restarts with each line.
        while (lines.TryTake(out string? line, TimeSpan.FromSeconds(30)))
            if (line.Contains(text)) return line;
        throw new TimeoutException($"no line with \"{text}\"");
    }

    public void Quit()
    {
        // Closing input ends the wait for Enter, so the example quits normally and writes its
        // settings back, unlike the kill in Dispose.
        process.StandardInput.Close();
        process.WaitForExit();
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        Directory.Delete(folder, true);
    }
}

public class PluginTests
{
    [Fact]
    public void AwakeWritesTheSettingsFileAndPatchesNewConnections()
    {
        // Line endings are normalized so the check holds whether the file uses CRLF or LF.
        Assert.Contains("[1 - General]\n## If on, the configuration is locked and can be changed by server admins only. " +
            "[Synced with Server]\nLock Configuration = On\n", File.ReadAllText(Game.ConfigFile).ReplaceLineEndings("\n"));
        Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)))!;
        Assert.Contains(patches.Prefixes, patch => patch.owner == "Ixdefen.TalveMex");
    }

    [Fact]
    public void ASavedFileReloadsWhileTheGameRunsAndQuittingWritesTheValuesBack()
    {
        using Example game = new("");
        game.WaitFor("Press Enter to quit");
        // Maybe is not a Toggle value, so the reload fails and logs two lines, and the valid Off
        // that follows must load again.
        game.Save("[1 - General]\nLock Configuration = Maybe\n");
        game.WaitFor("There was an issue loading your Ixdefen.TalveMex.cfg");
        game.WaitFor("Please check your config entries for spelling and format!");
        game.Save("[1 - General]\nLock Configuration = Off\n");
        game.WaitFor("ReadConfigValues called");
        game.Quit();
        Assert.Contains("Lock Configuration = Off", File.ReadAllText(game.ConfigFile));
    }

    [Fact]
    public void ObjectDBGetsEachItemAndOneRecipeForEachItemWithAStation()
    {
        // ToDictionary throws on a repeated item name, so this also enforces one recipe for each
        // item.
        Dictionary<string, string> recipes = ObjectDB.instance.m_recipes.ToDictionary(recipe => recipe.m_item.name,
            recipe => $"{recipe.m_craftingStation} {recipe.m_minStationLevel}: " + string.Join(", ",
                recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount}+{r.m_amountPerLevel}")));
        Assert.Equal("forge 1: FineWood 10+5, Bronze 8+2, SwordBronze 1+0", recipes["bk_elven_sword"]);
        Assert.Equal("forge 8: BlackMetal 20+5, TrophyGoblinKing 2+1, YggdrasilWood 10+4", recipes["bk_lava_claymore"]);
        Assert.Equal("forge 4: ElderBark 10+5, Iron 20+10, bk_red_bar 6+2", recipes["bk_ironspear_fire"]);
        Assert.Equal("powderstation 1: bk_red_liquid 2+0, bk_white_powder 1+0", recipes["bk_red_powder"]);
        Assert.Equal("powderstation 2: bk_green_powder 1+0, SurtlingCore 1+0", recipes["bk_core_green"]);
        // The three bars are items without recipes, so they are not counted here.
        Assert.Equal(29 + 11, recipes.Count);
        foreach (string bar in new[] { "bk_blue_bar", "bk_green_bar", "bk_red_bar" })
        {
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(bar));
            Assert.DoesNotContain(bar, recipes.Keys);
        }
    }

    [Fact]
    public void TheHammerGetsThePiecesInItsMiscTab()
    {
        List<GameObject> pieces = ObjectDB.instance.GetItemPrefab("Hammer")!.GetComponent<PieceTable>()!.m_pieces;
        Assert.Equal(new[]
        {
            "Misc piece_workbench piece_powderstation: FineWood 10 True, Bronze 5 True",
            "Misc piece_stonecutter piece_powderstation_ext1: FineWood 10 True, Iron 10 True",
            "Misc powderstation piece_meltingstation: Stone 20 True, Coal 10 False"
        }, pieces.Select(prefab => prefab.GetComponent<Piece>()!).Select(piece =>
            $"{piece.m_category} {piece.m_craftingStation} {piece.name}: " + string.Join(", ",
                piece.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount} {r.m_recover}"))));
        // Each piece prefab must also be registered with the scene.
        Assert.Subset(ZNetScene.instance.m_prefabs.ToHashSet(), pieces.ToHashSet());
    }

    [Fact]
    public void NamesTranslateInEnglishAndALanguageWithNoFileGetsTheEnglishWords()
    {
        // Touching Game.Locked starts the plug-in before Localization.instance is used.
        Assert.NotNull(Game.Locked);
        Assert.Equal("Elven Sword", Localization.instance.Localize("$bk_elven_sword"));
        Assert.Equal("Powder Station", Localization.instance.Localize("$piece_powderstation"));
        using Example game = new("Swedish");
        game.WaitFor("bk_elven_sword (Elven Sword)");
    }

    [Fact]
    public void TheServerDropsAPeerWithAnotherVersionAndKeepsOneWithTheSame()
    {
        Assert.NotNull(Game.Locked);
        ZNet server = new(true);
        // Port 0 lets the system choose a port, and StartServer returns it.
        int port = server.StartServer(0);
        using TcpClient same = Connect(port, TalveMexPlugin.ModVersion), other = Connect(port, "1.0.0");
        Game.Until(() => TalveMexPlugin.ConnectionError == "TalveMex installed: 1.2.2, needed: 1.0.0");
        // Gives the server time to drop the mismatched peer before the peers are counted.
        Thread.Sleep(300);
        // The one remaining peer is identified by the local port of the same-version socket.
        Assert.Equal($"127.0.0.1:{((IPEndPoint)same.Client.LocalEndPoint!).Port}", Assert.Single(server.GetPeers()).ToString());
        server.Shutdown();
    }

    static TcpClient Connect(int port, string version)
    {
        TcpClient socket = new("127.0.0.1", port);
        ZPackage package = new();
        package.Write(version);
        // Sends the version string in a package through the plug-in's version-check call on the
        // new connection.
        new ZNetPeer(socket).m_rpc.Invoke("TalveMex_VersionCheck", package);
        return socket;
    }

    [Fact]
    public void AClientTakesTheServersLockAndIsSetBackWhileItIsOn()
    {
        using Example server = new("server 0", "[1 - General]\nLock Configuration = Off\n");
        // The port is the text after the last colon of the listening line.
        int port = int.Parse(server.WaitFor("listening on 127.0.0.1:").Split(':').Last());
        // Set to On locally so that a change to Off can only come from the server's value.
        Game.Locked.Value = TalveMexPlugin.Toggle.On;
        ZNet client = new(false);
        client.Connect("127.0.0.1", port);
        Game.Until(() => Game.Locked.Value == TalveMexPlugin.Toggle.Off);
        server.Save("[1 - General]\nLock Configuration = On\n");
        Game.Until(() => Game.Locked.Value == TalveMexPlugin.Toggle.On);
        Game.Locked.Value = TalveMexPlugin.Toggle.Off;
        // While the server's lock is on, the local change is reverted by the time Value is read
        // back, with no wait.
        Assert.Equal(TalveMexPlugin.Toggle.On, Game.Locked.Value);
        client.Shutdown();
    }
}
