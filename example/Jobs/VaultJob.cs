// Job 2: the bank vault. The Banker is bought with the Hammer, opened by using it, and items move
// in and out through the container grid; Coins offered to it buy tiers (250 each) until a second
// page opens, where the search bar finds an item kind. Take all and stack all move whole stacks.
// The vault is closed, the world session restarts and the vault is read back from its save file.
// Last, a client peer opens the same vault through the host, deposits, rearranges, withdraws and
// takes all.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

public static class VaultJob
{
    public const string Name = "vault";
    public const string Banker = "Solrenia_DvergrQuartermaster";
    public static readonly Vector3 Spot = new Vector3(0f, 30f, 0f);
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    static readonly string[] Kinds = { "Coins", "Wood", "Stone", "Raspberry" };

    public static IEnumerable<string> Play()
    {
        GameWorld.Start();
        Clean();
        int price = GameWorld.Find(Banker).GetComponent<Piece>().m_resources.Single().m_amount;
        GameWorld.Give("Coins", price - 1);
        GameObject banker = Buy();
        yield return $"Build the Banker ({price} Coins) with {price - 1} Coins: placed {(bool)banker}, \"{GameWorld.LastMessage()}\"";
        GameWorld.Give("Coins", 1);
        banker = Buy();
        if (!banker) { yield return $"Build with {price} Coins failed: \"{GameWorld.LastMessage()}\""; yield break; }
        try
        {
            yield return $"Build with {price} Coins: placed {banker.GetComponent<Piece>().m_name}, {GameWorld.Count("Coins")} Coins left";
            yield return $"Use the Banker: {Use(banker)}, {Shown()}";

            GameWorld.Give("Wood", 50);
            GameWorld.Give("Stone", 30);
            yield return $"Deposit 50 Wood at (0, 0): {Deposit("Wood", 50, new Vector2i(0, 0))}; deposit 30 Stone at (1, 0): {Deposit("Stone", 30, new Vector2i(1, 0))}; {Holds()}";
            yield return $"Withdraw the Stone: {Withdraw("Stone")}; {Holds()}";

            GameWorld.Give("Coins", 100);
            yield return $"Offer 100 Coins: \"{Offer(banker)}\", {GameWorld.Count("Coins")} Coins kept, {Shown()}";
            GameWorld.Give("Coins", 150);
            yield return $"Offer 250 Coins: \"{Offer(banker)}\", {GameWorld.Count("Coins")} Coins left, {Shown()}";
            int upgrades = 0;
            // Tiers are bought until the page bar shows a second page.
            while (Page().EndsWith("/1"))
            {
                GameWorld.Give("Coins", 250);
                Offer(banker);
                upgrades++;
            }
            yield return $"Offer 250 Coins {upgrades} more times: {Shown()}";

            Press("Next");
            yield return $"Next page: {Shown()}";
            GameWorld.Give("Raspberry", 20);
            yield return $"Deposit 20 Raspberry: {Deposit("Raspberry", 20, new Vector2i(4, 1))}; {Holds()}";
            Press("Previous");
            yield return $"Previous page: {Shown()}";
            yield return $"Search \"rasp\", next: {Search("rasp", "Next")}";
            yield return $"Search \"iron\", previous: {Search("iron", "Previous")}, \"{GameWorld.LastMessage()}\"";
            Search("", "Previous");

            Press("TakeAll");
            yield return $"Take all: {Holds()}, bag holds {GameWorld.Count("Wood")} Wood";
            Deposit("Wood", 20, new Vector2i(7, 2));
            Press("StackAll");
            yield return $"Deposit 20 Wood, stack all: \"{GameWorld.LastMessage()}\", {Holds()}, bag holds {GameWorld.Count("Wood")} Wood";

            foreach (string line in Reload(ref banker)) yield return line;
            foreach (string line in Peer(banker)) yield return line;
            Use(banker);
            yield return $"Host opens the Banker again: {Holds()}";
        }
        finally
        {
            InventoryGui.instance.Hide();
            if (banker) GameWorld.Scene.Destroy(banker);
            Clean();
        }
    }

    public static GameObject Buy()
    {
        GameWorld.Player.transform.position = Spot + new Vector3(0f, 0f, -2f);
        return GameWorld.Build(Banker, Spot);
    }

    public static bool Use(GameObject banker) => banker.GetComponent<QuartermasterPiece>().Interact(Player.m_localPlayer, false, false);

    // Coins handed to the Banker bring its upgrade quote; the player answers yes.
    public static string Offer(GameObject banker)
    {
        Inventory bag = Player.m_localPlayer.GetInventory();
        int asked = UnifiedPopup.m_popups.Count;
        banker.GetComponent<QuartermasterPiece>().UseItem(Player.m_localPlayer, bag.GetItem("$item_coins"));
        if (UnifiedPopup.m_popups.Count == asked) return "no quote";
        UnifiedPopup.m_popups.Last().m_yesCallback();
        Frame();
        return GameWorld.LastMessage();
    }

    // Drops the bag's stack of the item on a slot of the open vault grid.
    public static bool Deposit(string item, int amount, Vector2i slot)
    {
        Inventory bag = Player.m_localPlayer.GetInventory();
        bool moved = InventoryGui.instance.ContainerGrid.DropItem(bag, bag.GetItem(Token(item)), amount, slot);
        Frame();
        return moved;
    }

    // A move-click on the vault's stack sends it to the bag.
    public static bool Withdraw(string item)
    {
        Inventory vault = Vault(), bag = Player.m_localPlayer.GetInventory();
        ItemDrop.ItemData stack = vault.GetItem(Token(item));
        if (stack == null) return false;
        int before = bag.CountItems(Token(item));
        bag.MoveItemToThis(vault, stack);
        Frame();
        return bag.CountItems(Token(item)) > before;
    }

    static string Search(string filter, string button)
    {
        Bar().GetComponentInChildren<InputField>(true).text = filter;
        Press(button);
        return Shown();
    }

    // Closes the vault, lets the world session restart (the Banker's zone unloads and loads again)
    // and opens the vault read back from its save file.
    static IEnumerable<string> Reload(ref GameObject banker)
    {
        InventoryGui.instance.Hide();
        string file = VaultFile();
        string revision = File.ReadAllText(file + ".revision").Split(' ')[0];
        var lines = new List<string> { $"Close: saved {Path.GetRelativePath(Utils.SaveDataPath, file)} at revision {revision}" };
        banker = GameWorld.Reload(banker);
        Use(banker);
        lines.Add($"Reload the world and use the Banker: {Shown()}, {Holds()}");
        Press("Next");
        lines.Add($"Next page: {Shown()}, {Holds()}");
        InventoryGui.instance.Hide();
        return lines;
    }

    // Where the host keeps the world's vault: in the stand-in save folder, beside its revision file.
    public static string VaultFile() => Path.Combine(World.GetWorldSavePath(FileHelpers.FileSource.Local), "DvergrQuartermaster",
        GameWorld.Net.GetWorldUID() + ".vault");

    // A client joins and uses the same vault through the host: it deposits, rearranges, withdraws,
    // turns the page and takes all.
    static IEnumerable<string> Peer(GameObject banker) => AsClient(guest =>
    {
        var lines = new List<string> { $"Client uses the Banker: {Use(banker)}, {Shown()}, {Holds()}" };
        guest.GetInventory().AddItem("Stone", 10, 1, 0, 0, "");
        lines.Add($"Client deposits 10 Stone at (2, 0): {Deposit("Stone", 10, new Vector2i(2, 0))}; {Holds()}");
        Inventory view = Vault();
        bool moved = InventoryGui.instance.ContainerGrid.DropItem(view, view.GetItem("$item_stone"), 10, new Vector2i(3, 1));
        lines.Add($"Client moves the Stone to (3, 1): {moved}; Stone now at {Vault().GetItem("$item_stone")?.m_gridPos}");
        lines.Add($"Client withdraws the Wood: {Withdraw("Wood")}; {Holds()}, client's bag holds {guest.GetInventory().CountItems("$item_wood")} Wood");
        Press("Next");
        lines.Add($"Client next page: {Shown()}, {Holds()}");
        Press("TakeAll");
        lines.Add($"Client take all: {Holds()}, client's bag holds {guest.GetInventory().CountItems("$item_raspberry")} Raspberry");
        return lines;
    });

    // A client joins once a frame on the host has its vault link listening for clients.
    public static List<string> AsClient(System.Func<Player, IEnumerable<string>> play)
    {
        Frame();
        return GameWorld.AsClient(Spot + new Vector3(1f, 0f, -2f), play);
    }

    // The engine's frame: the plug-in's LateUpdate runs, then the open container panel refreshes.
    public static void Frame()
    {
        typeof(DvergrQuartermaster.QuartermasterPlugin).GetMethod("LateUpdate", Any).Invoke(GameWorld.Plugin, null);
        InventoryGui.instance.UpdateContainer(Player.m_localPlayer);
    }

    public static Inventory Vault() => InventoryGui.instance.IsContainerOpen() ? InventoryGui.instance.ContainerGrid.GetInventory() : null;

    public static string Shown()
    {
        Inventory vault = Vault();
        return vault == null ? "closed" : $"{Page()}, {vault.GetWidth()}x{vault.GetHeight()}";
    }

    public static string Holds()
    {
        Inventory vault = Vault();
        if (vault == null) return "vault closed";
        var kinds = vault.GetAllItems().GroupBy(item => item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name)
            .Select(kind => $"{kind.Sum(item => item.m_stack)} {kind.Key}");
        return "page holds " + (kinds.Any() ? string.Join(", ", kinds) : "nothing");
    }

    // The bank view's search bar: a search field, page label and the page buttons.
    static Transform Bar() => InventoryGui.instance.GetComponentsInChildren<Transform>(true)
        .FirstOrDefault(t => t.name == "Dvergr bank search" && t.gameObject.activeSelf);

    static string Page() => Bar()?.GetComponentInChildren<Text>(true).text ?? "no page bar";

    // Presses a button of the bank panel: a page button of the search bar, or take all / stack all.
    public static void Press(string button)
    {
        InventoryGui gui = InventoryGui.instance;
        Button pressed = button == "TakeAll" ? gui.m_takeAllButton : button == "StackAll" ? gui.m_stackAllButton
            : Bar().GetComponentsInChildren<Button>(true).First(b => b.name == button);
        pressed.onClick.Invoke();
        Frame();
    }

    static string Token(string item) => "$item_" + item.ToLowerInvariant();

    public static void Clean()
    {
        foreach (string kind in Kinds) GameWorld.TakeAll(kind);
    }
}
