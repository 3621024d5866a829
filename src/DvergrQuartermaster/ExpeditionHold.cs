/*
 * Builds the expedition ship's deck hatch and a separate walk-in lower-hold prefab, and handles
 * using either entrance. Register adds a trigger hatch with metal trim to the hull, linked to the
 * hull's NomadLongship. It then makes a persistent networked room prefab, fits it out and
 * registers it. The same component serves both ends: with a ship it is the deck hatch, and without
 * one it is the room's ladder back up. Update stamps each ship's ZDO with a random id, and
 * Interact either opens cargo or hands the move to ExpeditionHoldTravel.
 */
using System;
using UnityEngine;

namespace DvergrQuartermaster
{
    internal sealed class ExpeditionHold : MonoBehaviour, Interactable, Hoverable
    {
        internal const string Prefab = "Solrenia_DvergrExpeditionHold";
        /// <summary>
        /// ZDO key holding the ship's id, written once in Update.
        /// </summary>
        internal const string ShipKey = "solrenia.dvergr.expeditionHold.ship";
        internal const string RoomSlot = "solrenia.dvergr.expeditionHold.room";
        internal static readonly Vector3 DeckHatch = new Vector3(0f, 0.8f, 1.72f);

        /// <summary>
        /// Set only on the deck hatch. The room's ladder leaves it null, which switches hover text
        /// and Interact to the return-to-deck case.
        /// </summary>
        [SerializeField]
        private NomadLongship ship;
        internal static readonly Vector3 Arrival = new Vector3(0f, 0.25f, -2.1f);
        internal static readonly Vector3 ExitLadder = new Vector3(0f, 1.12f, -3.82f);
        /// <summary>
        /// Works out to (0, 1.2, 2.67): 0.4 above and 0.95 further along from the hatch.
        /// </summary>
        internal static Vector3 DeckArrival => DeckHatch + new Vector3(0f, 0.4f, 0.95f);

        internal static void Register(GameObject hull)
        {
            Material wood = ExpeditionShipArt.HoldTimber();
            Material iron = ExpeditionShipArt.TownMaterial("dvergr_metal");
            Material copper = ExpeditionShipArt.TownMaterial("dvergr_copper");
            var hatch = ExpeditionShipArt.Block(hull.transform, "Expedition lower deck hatch", wood,
                DeckHatch, new Vector3(1.63f, 0.14f, 1.71f), true);
            // The nonsolid layer and trigger collider keep the hatch from blocking movement.
            hatch.layer = UnityEngine.LayerMask.NameToLayer("piece_nonsolid");
            hatch.GetComponent<BoxCollider>().isTrigger = true;
            hatch.AddComponent<ExpeditionHold>().ship = hull.GetComponent<NomadLongship>();
            // Trim blocks are children of the hatch, so their positions are relative to it.
            foreach (float side in new[] { -0.465f, 0.465f })
                ExpeditionShipArt.Block(hatch.transform, "Forged hatch sides", iron,
                    new Vector3(side, 0.53f, 0f), new Vector3(0.065f, 0.2f, 1.01f));
            foreach (float end in new[] { -0.47f, 0.47f })
                ExpeditionShipArt.Block(hatch.transform, "Forged hatch ends", iron,
                    new Vector3(0f, 0.53f, end), new Vector3(1f, 0.2f, 0.065f));
            foreach (float side in new[] { -0.42f, 0.42f })
                foreach (float end in new[] { -0.41f, 0.41f })
                    ExpeditionShipArt.Block(hatch.transform, "Copper hatch rivet", copper,
                        new Vector3(side, 0.68f, end), new Vector3(0.063f, 0.22f, 0.063f));
            ExpeditionShipArt.Block(hatch.transform, "Forged pull handle", iron,
                new Vector3(0f, 0.87f, 0.31f), new Vector3(0.23f, 0.35f, 0.075f));
            var holder = new GameObject(Prefab);
            // The holder is inactive before ZNetView is added, so that component's Awake does not
            // run on this template; the holder exists only for the Clone call and is destroyed
            // right after.
            holder.SetActive(false);
            holder.AddComponent<ZNetView>().m_persistent = true;
            var hold = DvergrContent.Clone(Prefab, holder);
            UnityEngine.Object.DestroyImmediate(holder);
            FitRoom(hold.transform, wood, iron, copper);
            DvergrContent.AddPrefab(hold);
        }

        private static void FitRoom(Transform room, Material wood, Material iron, Material copper)
        {
            ExpeditionShipArt.Block(room, "Lower deck floor", wood, new Vector3(0f, -0.155f, 0f), new Vector3(4.9f, 0.3f, 8.3f), true);
            for (int plank = -4; plank <= 4; plank++)
            {
                // C# keeps the sign in %, so splits are -0.94, 0, 0.94 or 1.88. This staggers the
                // board joints. For plank 2, the boards run from -4.1 to 1.88 and from 1.88 to
                // 4.1, centred at -1.11 and 2.99, each 0.014 shorter to leave a gap.
                float split = (plank % 3) * 0.94f;
                foreach ((float start, float end) in new[] { (-4.1f, split), (split, 4.1f) })
                    ExpeditionShipArt.Block(room, "Fitted deck board", wood,
                        new Vector3(plank * 0.525f, -0.025f, (start + end) * 0.5f),
                        new Vector3(0.518f, 0.055f, end - start - 0.014f));
            }
            ExpeditionShipArt.Block(room, "Deckhead", wood, new Vector3(0f, 2.8f, 0f), new Vector3(4.9f, 0.23f, 8.3f), true);
            // Each side value mirrors walls, stringers, chines and frames. The overhead rib spans
            // the full width, so it is built only on side 1.
            foreach (int side in new[] { -1, 1 })
            {
                ExpeditionShipArt.Block(room, "Hull lining", wood, new Vector3(side * 2.35f, 1.37f, 0f), new Vector3(0.23f, 2.76f, 8.3f), true);
                ExpeditionShipArt.Block(room, "Bulkhead", wood, new Vector3(0f, 1.37f, side * 4.04f), new Vector3(4.9f, 2.76f, 0.24f), true);
                ExpeditionShipArt.Block(room, "Copper stringer", copper, new Vector3(side * 2.21f, 0.88f, 0f), new Vector3(0.075f, 0.09f, 8f));
                ExpeditionShipArt.Block(room, "Bilge chine", wood, new Vector3(side * 2.07f, 0.25f, 0f), new Vector3(0.16f, 0.72f, 7.9f), true).transform.localRotation = Quaternion.Euler(0f, 0f, side * -37f);
                foreach (float frame in new[] { -3.5f, -1.7f, 0f, 1.7f, 3.5f })
                {
                    ExpeditionShipArt.Block(room, "Iron frame", iron, new Vector3(side * 2.21f, 1.35f, frame), new Vector3(0.12f, 2.7f, 0.16f));
                    ExpeditionShipArt.Block(room, "Forged deck knee", iron, new Vector3(side * 1.96f, 2.43f, frame), new Vector3(0.16f, 0.61f, 0.2f)).transform.localRotation = Quaternion.Euler(0f, 0f, side * 47f);
                    if (side == 1) ExpeditionShipArt.Block(room, "Overhead rib", iron, new Vector3(0f, 2.63f, frame), new Vector3(4.48f, 0.15f, 0.18f));
                }
            }
            // Bench and ladder meshes are copied from game prefabs when found. The ladder falls
            // back to two uprights and seven rungs spaced 0.31 apart, topping out at 2.17.
            var bench = DvergrContent.Find("piece_bench01");
            if (bench)
            {
                var anchor = new GameObject("Fitted timber bench").transform;
                anchor.SetParent(room, false);
                anchor.localPosition = new Vector3(0f, 0.035f, 3.48f);
                anchor.localRotation = Quaternion.Euler(0f, 180f, 0f);
                DvergrHolding.CopyMeshes(bench.transform, anchor, out _);
            }
            var nativeLadder = DvergrContent.Find("wood_ladder");
            if (nativeLadder)
            {
                var anchor = new GameObject("Native ladder").transform;
                anchor.SetParent(room, false);
                anchor.localPosition = new Vector3(0f, 0.04f, -3.72f);
                anchor.localRotation = Quaternion.Euler(0f, 180f, 0f);
                DvergrHolding.CopyMeshes(nativeLadder.transform, anchor, out _);
            }
            else
            {
                foreach (float rail in new[] { -0.37f, 0.37f })
                    ExpeditionShipArt.Block(room, "Ladder upright", wood, new Vector3(rail, 1.25f, -3.78f), new Vector3(0.1f, 2.5f, 0.12f));
                for (int rung = 1; rung <= 7; rung++)
                    ExpeditionShipArt.Block(room, "Ladder rung", iron, new Vector3(0f, rung * 0.31f, -3.69f), new Vector3(0.72f, 0.09f, 0.11f));
            }
            // This is an invisible trigger carrying an ExpeditionHold with no ship, which makes it
            // the return ladder.
            var exit = ExpeditionShipArt.Block(room, "Ladder to main deck", iron, ExitLadder, new Vector3(1.04f, 2.17f, 0.21f), true);
            exit.GetComponent<MeshRenderer>().enabled = false;
            exit.layer = UnityEngine.LayerMask.NameToLayer("piece_nonsolid");
            exit.GetComponent<BoxCollider>().isTrigger = true;
            exit.AddComponent<ExpeditionHold>();
            ExpeditionShipArt.Block(room, "Overhead hatch plate", wood, new Vector3(0f, 2.64f, -3.52f), new Vector3(1.39f, 0.13f, 1.1f));
            foreach (float side in new[] { -0.66f, 0.66f })
                ExpeditionShipArt.Block(room, "Overhead hatch coaming", iron, new Vector3(side, 2.56f, -3.52f), new Vector3(0.11f, 0.09f, 1.1f));
            ExpeditionShipArt.Block(room, "Overhead hatch latch", copper, new Vector3(0f, 2.55f, -3.02f), new Vector3(0.25f, 0.1f, 0.09f));
            ExpeditionShipArt.LightHold(room);
        }

        /// <summary>
        /// The hatch is the one linked to a ship; the ladder in the room has none.
        /// </summary>
        public string GetHoverName() => ship ? "Expedition hatch" : "Ladder to main deck";

        public float GetHoverOffset()
        {
            return 0f;
        }

        private void Update()
        {
            // Ladder components have no ship and stop updating at once.
            if (!ship)
            {
                enabled = false;
                return;
            }
            var view = ship.View;
            if (!view || !view.IsValid()) return;
            var zdo = view.GetZDO();
            // Once any peer's id reaches the ZDO, polling stops. Non-owners keep checking each
            // frame until then.
            if (zdo.GetString(ShipKey).Length != 0)
            {
                enabled = false;
                return;
            }
            if (!view.IsOwner()) return;
            // Only the owner writes. The "N" format gives 32 hex digits with no dashes.
            zdo.Set(ShipKey, Guid.NewGuid().ToString("N"));
            enabled = false;
        }

        public string GetHoverText()
        {
            // Only the deck hatch offers the cargo option.
            return Localization.instance.Localize(GetHoverName() +
                (ship ? "\n[<color=yellow><b>$KEY_Use</b></color>] Go below deck\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Open cargo"
                      : "\n[<color=yellow><b>$KEY_Use</b></color>] Return to deck"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Rejects held presses, other players' characters, and a local player who is dead,
            // teleporting or in a cutscene.
            if (hold || !(user is Player player) || player != Player.m_localPlayer || player.IsDead() ||
                player.IsTeleporting() || player.InCutscene())
                return false;
            // Alt on the hatch opens the ship's cargo instead of travelling, passing alt on as
            // false.
            if (ship && alt) return ship.Cargo.Interact(user, hold, false);
            // From the deck the ship's view is the target; from the room it is the room's own
            // ZNetView found up the hierarchy.
            ZNetView target = ship ? ship.View : GetComponentInParent<ZNetView>();
            return ExpeditionHoldTravel.Request(player, target);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Returning false leaves item use on the hatch unhandled.
            return false;
        }
    }
}
