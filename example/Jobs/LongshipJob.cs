// Job 10: the expedition longship. It is bought for Coins with the Hammer, has a tough hull and its
// art, opens its hold as cargo in a resized grid, takes the player below deck by its hatch and back
// by the ladder, keeps the cargo across a reload, and a second peer sees the same cargo and travels
// through the host.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class LongshipJob
{
    public const string Name = "longship";
    public const string Ship = "Solrenia_DvergrNomadLongship";
    public static readonly Vector3 Spot = new Vector3(8000f, 30f, 0f);
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    // The live instance of the ship; it changes when the ship's zone unloads and loads again.
    static GameObject ship;

    public static IEnumerable<string> Play()
    {
        GameWorld.Start();
        Player player = GameWorld.Player;
        player.transform.position = Spot + new Vector3(0f, 0f, -8f);
        GameWorld.TakeAll("Coins");

        // The mistake first: too few Coins in the backpack.
        GameWorld.Give("Coins", 500);
        GameObject refused = GameWorld.Build(Ship, Spot);
        yield return $"Build with {GameWorld.Count("Coins")} Coins: placed {(bool)refused}, \"{GameWorld.LastMessage()}\"";

        GameWorld.Give("Coins", 1100);
        ship = Buy();
        if (!ship) { yield return $"Build with 1600 Coins failed: \"{GameWorld.LastMessage()}\""; yield break; }
        try
        {
            yield return $"Build with 1600 Coins: placed {ship.GetComponent<Piece>().m_name} facing {ship.transform.eulerAngles.y:0}°, {GameWorld.Count("Coins")} Coins left";
            foreach (string line in Inspect()) yield return line;
            GameWorld.Give("Wood", 30);
            foreach (string line in Stow("Wood", 30)) yield return line;
            foreach (string line in Hold(player)) yield return line;
            foreach (string line in Peer()) yield return line;
        }
        finally
        {
            Remove(ship);
            GameWorld.TakeAll("Wood");
        }
    }

    // Builds the ship at the spot, turned so that every deck point depends on the hull's rotation and scale.
    public static GameObject Buy()
    {
        GameWorld.Player.transform.position = Spot + new Vector3(0f, 0f, -8f);
        GameWorld.Player.m_placementRotation = Quaternion.Euler(0f, 90f, 0f);
        try { return GameWorld.Build(Ship, Spot); } finally { GameWorld.Player.m_placementRotation = Quaternion.identity; }
    }

    static IEnumerable<string> Inspect()
    {
        float stock = GameWorld.Find("VikingShip").GetComponent<WearNTear>().m_health;
        yield return $"Hull health {ship.GetComponent<WearNTear>().m_health} (stock longship {stock})";
        // The engine starts the hull: it measures a hidden stock copy and gives the hull its mass shape.
        var hull = ship.GetComponents<MonoBehaviour>().First(b => b.GetType().Name == "ExpeditionHull");
        hull.StartCoroutine((System.Collections.IEnumerator)hull.GetType().GetMethod("Start", Any).Invoke(hull, null));
        yield return $"Hull started: centre of mass {ship.GetComponent<Rigidbody>().centerOfMass}, inertia {ship.GetComponent<Rigidbody>().inertiaTensor} from the stock copy";
        var parts = ship.GetComponentsInChildren<Transform>(true).Select(t => t.name).ToList();
        string[] art = { "Banker", "Dvergr Crafter", "Dvergr Smith", "Dvergr Master Smith", "Goods Merchant",
            "Expedition crew bench", "Forged hull strap", "Copper fastener", "Dvergr expedition lantern", "Expedition lower deck hatch" };
        yield return "Aboard: " + string.Join(", ", art.Select(name => $"{parts.Count(p => p == name)} {name}"));
    }

    // Alt-use on the hatch opens the cargo; the wares go into the far corner of the grown grid.
    static IEnumerable<string> Stow(string item, int amount)
    {
        InventoryGui gui = InventoryGui.instance;
        float height = gui.m_container.sizeDelta.y;
        Hatch(ship).Use.Interact(GameWorld.Player, false, true);
        Inventory cargo = gui.ContainerGrid.GetInventory();
        yield return $"Cargo open: {gui.IsContainerOpen()}, \"{gui.m_containerName.text}\" {cargo?.GetWidth()}x{cargo?.GetHeight()}, panel {height} -> {gui.m_container.sizeDelta.y} high";
        if (cargo == null) yield break;
        yield return $"Moved {amount} {item} into the cargo: {Stow(item, amount, cargo)}; panel back to {gui.m_container.sizeDelta.y} high";
    }

    // Drops the stack from the backpack on the open cargo grid's last slot, then closes the panel.
    public static bool Stow(string item, int amount, Inventory cargo)
    {
        Inventory bag = GameWorld.Player.GetInventory();
        bool moved = InventoryGui.instance.ContainerGrid.DropItem(bag, bag.GetItem("$item_" + item.ToLowerInvariant()), amount,
            new Vector2i(cargo.GetWidth() - 1, cargo.GetHeight() - 1));
        InventoryGui.instance.Hide();
        return moved;
    }

    // Down by the hatch into the walk-in hold, and back up its ladder onto the deck. Far below, the
    // ship's zone unloads (its instance goes, its ZDO stays) and loads again on the way back.
    static IEnumerable<string> Hold(Player player)
    {
        var (hatch, hatchAt) = Hatch(ship);
        Stamp(ship);
        Walk(player, hatchAt);
        bool used = hatch.Interact(player, false, false);
        Arrive(player);
        var (ladder, ladderAt) = Ladder(player);
        yield return $"Hatch used: {used}, below deck at {player.transform.position} by the {((Hoverable)ladder)?.GetHoverName()}";
        if (ladder == null) yield break;
        ZDO zdo = Unload(ship);
        Walk(player, ladderAt);
        used = ladder.Interact(player, false, false);
        Arrive(player);
        ship = GameWorld.Scene.CreateObject(zdo);
        yield return $"Ladder used: {used}, back on deck {Vector3.Distance(player.transform.position, ship.transform.TransformPoint(DeckArrival)):0.00} m from the reloaded ship's deck arrival";
        yield return $"The reloaded ship's cargo holds {Cargo(ship).CountItems("$item_wood")} Wood";
    }

    // A client joins; its view of the ship shows the same cargo, and it goes below and back through the host.
    static IEnumerable<string> Peer() => GameWorld.AsClient(Spot, guest =>
    {
        ship = GameWorld.Scene.CreateObject(Unload(ship));
        return Hold(guest).Select(line => "Client: " + line)
            .Prepend($"Client's view of the ship: owner {ship.GetComponent<ZNetView>().IsOwner()}, cargo holds {Cargo(ship).CountItems("$item_wood")} Wood");
    });

    public static Vector3 DeckArrival => (Vector3)typeof(DvergrQuartermaster.QuartermasterPlugin).Assembly
        .GetType("DvergrQuartermaster.ExpeditionHold").GetProperty("DeckArrival", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

    public static Inventory Cargo(GameObject ship) => ((Component)Hatch(ship).Use).GetComponentInParent<Container>().GetInventory();

    public static (Interactable Use, Vector3 At) Hatch(GameObject ship) => Find(ship.GetComponentsInChildren<MonoBehaviour>(true), "Expedition hatch");

    public static (Interactable Use, Vector3 At) Ladder(Player player) => Find(Object.FindObjectsOfType<MonoBehaviour>()
        .OrderBy(b => Vector3.Distance(b.transform.position, player.transform.position)), "Ladder to main deck");

    static (Interactable, Vector3) Find(IEnumerable<MonoBehaviour> behaviours, string hover)
    {
        var found = behaviours.FirstOrDefault(b => b is Hoverable h && b is Interactable && h.GetHoverName() == hover);
        return (found as Interactable, found ? found.transform.position : Vector3.zero);
    }

    // The engine's frame lets the hatch give its ship an identity.
    public static void Stamp(GameObject ship)
    {
        var hatch = (MonoBehaviour)Hatch(ship).Use;
        hatch.GetType().GetMethod("Update", Any).Invoke(hatch, null);
    }

    // The ship's zone unloads: the instance goes, its ZDO stays.
    public static ZDO Unload(GameObject ship)
    {
        ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
        Object.Destroy(ship);
        return zdo;
    }

    // The ship and every hold room go, ZDOs and all.
    public static void Remove(GameObject ship)
    {
        foreach (var room in Object.FindObjectsOfType<ZNetView>().Where(v => v.name.StartsWith("Solrenia_DvergrExpeditionHold")).ToList())
            GameWorld.Scene.Destroy(room.gameObject);
        if (ship) GameWorld.Scene.Destroy(ship);
    }

    // The player walks there; the owner's transform sync writes the position into the player's ZDO.
    public static void Walk(Player player, Vector3 position)
    {
        player.transform.position = position;
        player.m_nview.GetZDO().SetPosition(position);
    }

    // Teleport frames pass until the player has arrived.
    public static void Arrive(Player player)
    {
        MethodInfo update = typeof(Player).GetMethod("UpdateTeleport", Any);
        for (int frame = 0; frame < 3; frame++) update.Invoke(player, new object[] { 2.5f });
        Walk(player, player.transform.position);
    }
}
