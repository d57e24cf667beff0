// Test helpers: one stand-in world per test run, booted through the start (hosting, EpicLoot installed, TestCommands and VerboseLogging on), and runs of the start as a process of its own.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Start;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class World
    {
        private static readonly StringWriter Output = new StringWriter();

        internal static readonly string GameDir;
        internal static readonly string LoadLog;

        // The item info lists Freyr's sword in Fader's pool, so the exclusion has something to strike.
        static World()
        {
            GameDir = Processes.NewGame("[5. Testing]", "VerboseLogging = true", "TestCommands = true");
            Directory.CreateDirectory(Path.Combine(GameDir, "BepInEx", "config", "EpicLoot"));
            File.WriteAllText(Path.Combine(GameDir, "BepInEx", "config", "EpicLoot", "iteminfo.json"),
                "{\"ItemInfo\":[{\"Type\":\"Swords\",\"ItemsByBoss\":{\"fader\":[\"SwordNiedhogg\",\"SwordFreyrsVorpal\"]},\"IgnoredItems\":[]}]}");
            System.Console.SetOut(TextWriter.Synchronized(Output));
            Program.Boot(new Options { Game = GameDir, EpicLoot = true });
            LoadLog = Output.ToString();
        }

        internal static Player Player => Player.m_localPlayer;

        internal static string Run(params string[] lines) => Capture(() =>
        {
            foreach (string line in lines) Program.Execute(line);
        });

        // What the game and the log printed while this ran.
        internal static string Capture(Action act)
        {
            int mark = Output.ToString().Length;
            act();
            return Output.ToString().Substring(mark);
        }

        // An empty inventory, no creatures, and a world with no Freyr's sword forged.
        internal static void Fresh()
        {
            Player.GetInventory().RemoveAll();
            foreach (Character c in Character.GetAllCharacters().Where(c => !(c is Player)).ToList()) UnityEngine.Object.Destroy(c.gameObject);
            InventoryGui.instance.Hide();
            Run("vorpal_lock reset", "wait 2.5");
        }

        // An enchanted Vorpal Sword L3 forged into Freyr's at the Black forge.
        internal static ItemDrop.ItemData ForgeFreyr()
        {
            Run("vorpal_give 3", "enchant SwordVorpal Legendary", "vorpal_mats freyr", "spawn Guck", "station blackforge 3", "craft SwordFreyrsVorpal", "wait 1");
            return Item("SwordFreyrsVorpal");
        }

        internal static ItemDrop.ItemData Item(string prefab) =>
            Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == prefab);

        internal static int Count(string prefab) =>
            Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
    }

    internal static class Processes
    {
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        private static readonly string StartDll = Path.Combine(Root, "example", "bin",
            new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name, "net10.0", "Start.dll");
        private static int s_port = 24000 + Environment.ProcessId % 1000 * 10;

        // A game folder whose config file starts with these lines.
        internal static string NewGame(params string[] config)
        {
            string dir = Path.Combine(Path.GetTempPath(), "vorpal-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllLines(Path.Combine(dir, "BepInEx", "config", "valheim.freyrsvorpalsword.cfg"), config);
            return dir;
        }

        internal static int NextPort() => ++s_port;

        internal static Process Launch(string args)
        {
            var info = new ProcessStartInfo("dotnet", "exec \"" + StartDll + "\" " + args)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            Process process = Process.Start(info);
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            return process;
        }

        // Types the lines into the start and returns all it printed.
        internal static string Run(string args, params string[] lines)
        {
            using Process process = Launch(args);
            foreach (string line in lines) process.StandardInput.WriteLine(line);
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(120000), "the start didn't end");
            return output;
        }
    }
}
