// Stand-in for Valheim's console and for the game's UI: the plugins' commands, and typed play actions that call the same game methods a click would.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Terminal
{
    // Everything the game shows the player goes to standard output.
    public static void Show(string text)
    {
        System.Console.Out.WriteLine(text);
        System.Console.Out.Flush();
    }
}

public class Console : Terminal
{
    private static Console s_instance;

    private readonly Dictionary<string, KeyValuePair<string, Action<string[]>>> m_commands =
        new Dictionary<string, KeyValuePair<string, Action<string[]>>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This stub builds the instance on first use, unlike Valheim, where Console is a MonoBehaviour
    /// that belongs to the game's UI.
    /// </summary>
    public static Console instance => s_instance ?? (s_instance = new Console());

    private Console()
    {
        AddCommand("help", "List the commands.", a =>
        {
            foreach (var c in m_commands.OrderBy(c => c.Key)) Print(c.Key + " - " + c.Value.Key);
        });
        // In this stub, spawn runs without any check, unlike Valheim's own spawn command, which is
        // a cheat that works only with devcommands enabled.
        AddCommand("spawn", "spawn <item|creature> [count] [quality|metres ahead]: pick items up, or place creatures ahead of you.", Spawn);
        AddCommand("station", "station <prefab> [level]: stand at a crafting station of that level.", Station);
        AddCommand("recipes", "List what can be crafted and upgraded at this station.", a => ShowRecipes());
        AddCommand("craft", "craft <item>: craft it at this station.", a => Craft(a, false));
        AddCommand("upgrade", "upgrade <item>: upgrade it at this station.", a => Craft(a, true));
        AddCommand("equip", "equip <item>: take it in hand.", a => WithItem(a, (p, i) => Print(p.EquipItem(i) ? "Equipped " + Label(i) : "Can't equip " + Label(i))));
        AddCommand("unequip", "unequip <item>: put it away on the back.", a => WithItem(a, (p, i) => p.UnequipItem(i)));
        AddCommand("attack", "attack [secondary]: swing (or use the secondary attack of) the weapon in hand.", a =>
            WithPlayer(p => { if (!p.StartAttack(null, a.Length > 0 && a[0].StartsWith("sec"))) Print("Nothing to attack with."); }));
        AddCommand("hit", "hit [block]: the nearest creature hits you, while you block or not.", BeHit);
        AddCommand("offer", "offer <item>: place it on Fader's altar.", a =>
            WithItem(a, (p, i) => Game.Place<OfferingBowl>("FaderAltar").UseItem(p, i)));
        AddCommand("burn", "burn <item>: put it in the incinerator and pull the lever.", a => WithItem(a, (p, i) =>
        {
            Incinerator incinerator = Game.Place<Incinerator>("incinerator");
            p.GetInventory().RemoveItem(i);
            incinerator.m_container.GetInventory().AddItem(i);
            incinerator.Incinerate();
            Print("Burned " + Label(i));
        }));
        AddCommand("trash", "trash <item>: drop it on the trash.", a => WithItem(a, (p, i) => InventoryGui.instance.TrashItem(p.GetInventory(), i)));
        AddCommand("wait", "wait <seconds>: let the game run.", a => Game.Wait(a.Length > 0 && float.TryParse(a[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s) ? s : 1f));
        AddCommand("inventory", "Show the inventory.", a => WithPlayer(ShowInventory));
        AddCommand("quit", "Leave the game.", a => Game.Quit = true);
    }

    public void Print(string text) => Show(text);

    public void AddCommand(string name, string help, Action<string[]> run) =>
        m_commands[name] = new KeyValuePair<string, Action<string[]>>(help, run);

    public void TryRunCommand(string line)
    {
        string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!m_commands.TryGetValue(words[0], out var command))
        {
            Print("Unknown command " + words[0]);
            return;
        }
        try
        {
            command.Value(words.Skip(1).ToArray());
        }
        catch (Exception e)
        {
            Print(words[0] + " failed: " + e);
        }
    }

    private static string Label(ItemDrop.ItemData item) =>
        Localization.instance.Localize(item.m_shared.m_name) + " L" + item.m_quality;

    private void WithPlayer(Action<Player> act)
    {
        if (Player.m_localPlayer == null) Print("There is no local player here.");
        else act(Player.m_localPlayer);
    }

    // The item is named by its prefab; an equipped one is chosen first.
    private void WithItem(string[] args, Action<Player, ItemDrop.ItemData> act) => WithPlayer(p =>
    {
        string name = args.Length > 0 ? args[0] : "";
        ItemDrop.ItemData item = p.GetInventory().GetAllItems()
            .Where(i => i.m_dropPrefab != null && string.Equals(i.m_dropPrefab.name, name, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(i => i.m_equipped).FirstOrDefault();
        if (item == null) Print("You have no " + name + ".");
        else act(p, item);
    });

    private static int Number(string[] args, int index, int fallback) =>
        args.Length > index && int.TryParse(args[index], out int n) ? n : fallback;

    private void Spawn(string[] args) => WithPlayer(p =>
    {
        string name = args.Length > 0 ? args[0] : "";
        int count = Math.Max(1, Number(args, 1, 1));
        if (ObjectDB.instance.GetItemPrefab(name) != null)
        {
            ItemDrop.ItemData item = p.Pickup(name, count, Number(args, 2, 1));
            Print(item != null ? "Picked up " + Label(item) + " x" + count : "Your inventory is full.");
            return;
        }
        GameObject prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null || prefab.GetComponent<Character>() == null)
        {
            Print("Nothing called " + name + ".");
            return;
        }
        int distance = Number(args, 2, 2);
        for (int i = 0; i < count; i++)
        {
            GameObject creature = UnityEngine.Object.Instantiate(prefab);
            creature.transform.position = p.transform.position + Vector3.forward * distance;
        }
        Print("Spawned " + count + " " + name + " " + distance + " m ahead.");
    });

    private void Station(string[] args) => WithPlayer(p =>
    {
        string name = args.Length > 0 ? args[0] : "";
        if (ZNetScene.instance.GetPrefab(name)?.GetComponent<CraftingStation>() == null)
        {
            Print("No station called " + name + ".");
            return;
        }
        CraftingStation station = Game.Place<CraftingStation>(name);
        station.m_level = Math.Max(1, Number(args, 1, 1));
        p.SetCraftingStation(station);
        InventoryGui.instance.Show();
        Print("You stand at " + name + " level " + station.m_level + ".");
    });

    private static string Needs(Recipe recipe, int quality) =>
        string.Join(", ", recipe.m_resources.Where(r => r.m_resItem != null && r.GetAmount(quality) > 0)
            .Select(r => r.m_resItem.name + " x" + r.GetAmount(quality)));

    private void ShowRecipes() => WithPlayer(p =>
    {
        InventoryGui gui = InventoryGui.instance;
        gui.UpdateRecipeList(p);
        if (gui.m_availableRecipes.Count == 0) Print("Nothing can be made here.");
        for (int i = 0; i < gui.m_availableRecipes.Count; i++)
        {
            Recipe recipe = gui.m_availableRecipes[i].Key;
            ItemDrop.ItemData item = gui.m_availableRecipes[i].Value;
            int quality = item != null ? item.m_quality + 1 : 1;
            Print((item != null ? "upgrade " + recipe.m_item.name + " L" + item.m_quality + "->L" + quality : "craft " + recipe.m_item.name) +
                  " (" + recipe.name + "): " + Needs(recipe, quality) + (gui.m_canCraft[i] ? " [can make]" : " [missing materials]"));
        }
    });

    // Picks the panel row for the item, preferring one that can be made, and presses Craft.
    private void Craft(string[] args, bool upgrade) => WithPlayer(p =>
    {
        string name = args.Length > 0 ? args[0] : "";
        InventoryGui gui = InventoryGui.instance;
        gui.UpdateRecipeList(p);
        int row = Enumerable.Range(0, gui.m_availableRecipes.Count)
            .Where(i => string.Equals(gui.m_availableRecipes[i].Key.m_item.name, name, StringComparison.OrdinalIgnoreCase) && (gui.m_availableRecipes[i].Value != null) == upgrade)
            .OrderByDescending(i => gui.m_canCraft[i]).DefaultIfEmpty(-1).First();
        if (row < 0)
        {
            Print("Nothing here can " + (upgrade ? "upgrade " : "make ") + name + ".");
            return;
        }
        gui.SetRecipe(gui.m_availableRecipes[row].Key, gui.m_availableRecipes[row].Value);
        gui.DoCrafting(p);
    });

    private void BeHit(string[] args) => WithPlayer(p =>
    {
        Character attacker = Character.GetAllCharacters()
            .Where(c => !c.IsDead() && BaseAI.IsEnemy(c, p))
            .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).FirstOrDefault();
        if (attacker == null)
        {
            Print("No creature is near.");
            return;
        }
        var hit = new HitData { m_damage = attacker.m_attackDamage, m_point = p.GetCenterPoint(), m_hitType = HitData.HitType.EnemyHit };
        hit.SetAttacker(attacker);
        p.SetBlocking(args.Length > 0 && args[0] == "block");
        p.Damage(hit);
        p.SetBlocking(false);
    });

    private void ShowInventory(Player p)
    {
        Print("Inventory:");
        foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
        {
            string custom = item.m_customData.Count == 0 ? "" : " {" + string.Join("; ", item.m_customData.Select(kv => kv.Key + "=" + kv.Value)) + "}";
            Print("  " + (item.m_dropPrefab != null ? item.m_dropPrefab.name : "?") + ": " + Label(item) + " x" + item.m_stack +
                  (item.m_equipped ? " (in hand)" : "") + custom);
        }
        foreach (ItemDrop.ItemData.SharedData shared in p.GetInventory().GetAllItems().Where(i => i.IsWeapon()).Select(i => i.m_shared).Distinct())
            Print("  " + Localization.instance.Localize(shared.m_name) + ": " + Localization.instance.Localize(shared.m_description));
    }
}
