/*
 * Runs a paged bank vault stored per world and registers the Dvergr pieces (banker, merchants,
 * crafters, guards and the world-only guide) as Coin-priced pieces. On the world host, the bank
 * lives in BankVaultPages. A hidden Container on the banker shows whichever page is current by
 * swapping its private inventory field. Remote clients act through SharedVaultLink using
 * digest-checked withdrawals, sequenced deposits and rearrangements, and each of these is undone
 * in memory if the save throws. When the host edits the bank in person, the change is bound to the
 * host's character save: a transfer file is written before the profile saves, and Harmony patches
 * on SavePlayerData, Save and SaveWorld finish it afterwards. Every vault operation calls
 * EnsureVault first, which loads the current world's vault and refuses to continue while an
 * earlier host transfer is unsaved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Solrenia.FieldArtillery;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace DvergrQuartermaster
{
    /// <summary>
    /// The GUID here is the same string as Id below, which names the Harmony instance that Awake
    /// patches with and OnDestroy unpatches.
    /// </summary>
    [BepInPlugin("solrenia.dvergrquartermaster", "Dvergr Allies", "0.5.0")]
    [BepInDependency("com.quabebex.farmer", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class QuartermasterPlugin : BaseUnityPlugin
    {
        public const string Id = "solrenia.dvergrquartermaster";
        /// <summary>
        /// Gives write access to Container's private m_inventory, so the banker's container can
        /// display any bank page or client snapshot without owning that inventory.
        /// </summary>
        static readonly AccessTools.FieldRef<Container, Inventory> ContainerInventory =
            AccessTools.FieldRefAccess<Container, Inventory>("m_inventory");
        /// <summary>
        /// Resolved once, on first use. Value is null when the equipment-rows plugin is not loaded
        /// or has no static parameterless GetVisibleRows returning int, and TransferRows then falls
        /// back to the full inventory height.
        /// </summary>
        static readonly Lazy<Func<int>> GetVisibleEquipmentRows = new Lazy<Func<int>>(() =>
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                    "randyknapp.mods.equipmentandquickslots", out var plugin))
            {
                return null;
            }
            var method = plugin.Instance.GetType().Assembly.GetType(
                "EquipmentAndQuickSlots.API")?.GetMethod("GetVisibleRows", Type.EmptyTypes);
            return method != null && method.IsStatic && method.ReturnType == typeof(int)
                ? (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), method)
                : null;
        });
        /// <summary>
        /// Used here only in the upgrade prompt text; page shapes per tier come from BankCapacity.
        /// </summary>
        internal const int SlotsPerTier = 24;
        /// <summary>
        /// Coin price of one bank tier upgrade, and the default hire price passed to
        /// RegisterDvergrPiece.
        /// </summary>
        internal const int UpgradeCost = 250;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; every static entry point checks it, or assumes it
        /// is set, before touching vault state.
        /// </summary>
        static QuartermasterPlugin instance;
        /// <summary>
        /// Banker piece whose bank the host currently has open; null when the host has no bank
        /// open.
        /// </summary>
        QuartermasterPiece active;
        /// <summary>
        /// Client-side container that displays SharedVaultLink.Snapshot; null when no remote bank
        /// view is open.
        /// </summary>
        Container remoteContainer;
        /// <summary>
        /// Interactable states of the Take All and Stack All buttons, captured when a remote view
        /// opens and restored by CloseBankView.
        /// </summary>
        bool oldTakeAll, oldStackAll;
        /// <summary>
        /// Inventory of the page currently shown on the host; replaced whenever the page or tier
        /// changes.
        /// </summary>
        Inventory vault;
        BankVaultPages bankPages;
        /// <summary>
        /// Zero-based index of the displayed page; LoadVault and the first Open reset it to 0.
        /// </summary>
        int vaultPage;
        /// <summary>
        /// Checkpoint for the loaded world's vault file; every write goes through it with an
        /// optional expected revision.
        /// </summary>
        SaveFileCheckpoint vaultSave;
        /// <summary>
        /// Current bank tier; BankCapacity derives the page count and page heights from it.
        /// </summary>
        int tier;
        /// <summary>
        /// Set by any page's change event; LateUpdate keeps trying to flush while it is true.
        /// </summary>
        bool dirty;
        /// <summary>
        /// Local player who changed the displayed page while the host bank was open. Non-null means
        /// the edit must be saved together with that character.
        /// </summary>
        Player vaultEditor;
        /// <summary>
        /// Pending host transfer whose character save and vault write are not both confirmed. While
        /// it is set, EnsureVault allows nothing to proceed until Flush completes it.
        /// </summary>
        HostVaultTransfer hostTransfer;
        /// <summary>
        /// recoveringHostTransfer means the transfer was found on disk at load and must be
        /// replayed. hostCharacterSaved is set by FinishHostTransfer once it sees the character
        /// carrying the transfer.
        /// </summary>
        bool recoveringHostTransfer, hostCharacterSaved;
        /// <summary>
        /// Set only around profile.Save() inside Flush, so the CheckMove patch can recognise that
        /// particular save.
        /// </summary>
        [ThreadStatic] static PlayerProfile savingHostProfile;
        /// <summary>
        /// Identifies the loaded vault together with loadedWorldScene. Comparing the ZoneSystem
        /// instance forces a reload when a new scene instance appears, even for the same world id.
        /// </summary>
        long? loadedWorldId;
        ZoneSystem loadedWorldScene;
        /// <summary>
        /// Earliest unscaled time for the next automatic save attempt; ReportPendingVault pushes it
        /// 3 seconds ahead after a failure.
        /// </summary>
        float nextSaveAttempt;
        /// <summary>
        /// At most one reserved-but-unacknowledged withdrawal per owner; it is saved with the vault
        /// so a receipt survives a restart.
        /// </summary>
        Dictionary<string, SharedVaultReceipt> pendingWithdrawals =
            new Dictionary<string, SharedVaultReceipt>();
        /// <summary>
        /// Last deposit sequence, id and outcome per owner, so a retried deposit returns its
        /// recorded outcome instead of being applied twice.
        /// </summary>
        Dictionary<string, (long Sequence, Guid Id, VaultTransferOutcome Outcome)> depositReceipts =
            new Dictionary<string, (long, Guid, VaultTransferOutcome)>();
        /// <summary>
        /// Last deposit and withdrawal ids recorded per owner, which MatchesCharacterSave compares
        /// against the ids a character save reports.
        /// </summary>
        Dictionary<string, VaultOwnerSave> ownerSaves =
            new Dictionary<string, VaultOwnerSave>();

        /// <summary>
        /// Unity's overloaded bool conversion treats a destroyed instance or container as false, so
        /// a stale reference never matches.
        /// </summary>
        internal static bool IsRemoteContainer(Container container)
        {
            return instance && instance.remoteContainer && instance.remoteContainer == container;
        }

        internal static bool RemoteVaultOpen => instance && instance.remoteContainer;

        /// <summary>
        /// True only on the host while a banker is active and the inventory GUI reports an open
        /// container.
        /// </summary>
        internal static bool HostBankOpen =>
            instance && instance.active && InventoryGui.instance &&
            InventoryGui.instance.IsContainerOpen();

        internal static bool IsOpenHostedVaultInventory(Inventory inventory)
        {
            return inventory != null && instance && instance.active &&
                   inventory == instance.vault;
        }

        /// <summary>
        /// Limits transfers out of the local player's own inventory to the rows the other plugin
        /// reports as visible. For example, height 5 with 3 visible gives 3; a reported 0 or less,
        /// or no plugin, gives 5. Any other inventory always uses its full height.
        /// </summary>
        internal static int TransferRows(Inventory inventory)
        {
            int rows = inventory.GetHeight();
            Player localPlayer = Player.m_localPlayer;
            if (!localPlayer || localPlayer.GetInventory() != inventory) return rows;
            int visible = GetVisibleEquipmentRows.Value?.Invoke() ?? rows;
            return visible <= 0 ? rows : Math.Min(visible, rows);
        }

        /// <summary>
        /// Returns true when there is nothing to settle: no instance, no pending transfer or host
        /// edit, not the listen host, or a different world. Otherwise it flushes once the retry
        /// delay has passed, and before that reports the transfer as pending and returns false.
        /// </summary>
        internal static bool SettleHostedVaultBeforeExport()
        {
            if (!instance || instance.hostTransfer == null && !instance.HasHostEdit ||
                !CanUseAuthoritativeWorld() ||
                !instance.IsLoadedWorld(ZNet.instance.GetWorld()?.m_uid)) return true;
            if (Time.unscaledTime >= instance.nextSaveAttempt) return instance.Flush();
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "Bank storage has not saved. The transfer is pending.");
            return false;
        }

        /// <summary>
        /// Client-only path: it returns at once on a server. The container is always pointed at the
        /// latest snapshot first.
        /// </summary>
        internal static void OpenSharedVault(QuartermasterPiece piece)
        {
            InventoryGui gui = InventoryGui.instance;
            if (!instance || !gui || !piece || !ZNet.instance || ZNet.instance.IsServer()) return;
            Container view = BankInventoryView(piece);
            ContainerInventory(view) = SharedVaultLink.Snapshot;
            // When this container is already the open remote view, only the grid is rebound, and
            // only if it still shows an older snapshot object.
            if (IsRemoteContainer(view))
            {
                if (gui.ContainerGrid.GetInventory() != SharedVaultLink.Snapshot)
                {
                    RefreshBankGrid(gui, SharedVaultLink.Snapshot);
                }
                return;
            }
            // Hiding first closes any container already open before the button states are captured
            // for restoring later.
            gui.Hide();
            instance.remoteContainer = view;
            instance.oldTakeAll = gui.m_takeAllButton.interactable;
            instance.oldStackAll = gui.m_stackAllButton.interactable;
            gui.Show(view);
            QuartermasterSearch.Open(gui, view);
            piece.PlayVoice();
        }

        /// <summary>
        /// Reports the remote snapshot's page and tier when a remote view is open. With no bank
        /// open it returns (0, 0), which makes every TurnBankPage step fall outside the range.
        /// </summary>
        internal static (int Page, int PageCount) VisibleBankPages()
        {
            if (RemoteVaultOpen)
            {
                return (SharedVaultLink.SnapshotPage,
                        BankCapacity.PageCount(SharedVaultLink.SnapshotTier));
            }
            return instance && instance.active
                ? (instance.vaultPage, BankCapacity.PageCount(instance.tier))
                : default;
        }

        /// <summary>
        /// With page 2 of 3, step +1 reaches 3 and is rejected; step -1 shows page 1. With matches,
        /// the step is a direction for a search rather than a fixed target.
        /// </summary>
        internal static void TurnBankPage(int step, Func<ItemDrop.ItemData, bool> matches = null)
        {
            var pages = VisibleBankPages();
            int page = pages.Page;
            if (page + step < 0 || page + step >= pages.PageCount ||
                !InventoryGui.instance || !InventoryGui.instance.IsContainerOpen()) return;
            // Remote views only send the request. The new page arrives later as a snapshot through
            // OpenSharedVault.
            if (RemoteVaultOpen)
            {
                if (matches == null) SharedVaultLink.TurnBankPage(page + step);
                else SharedVaultLink.FindBankPage(page, step, matches);
                return;
            }
            try
            {
                // Can throw while an earlier host transfer is unsaved; the catch then reports it
                // and leaves the page unchanged.
                instance.EnsureVault();
                int destination = page + step;
                if (matches != null)
                {
                    // The predicate result is cached per SharedData, so each item type is tested
                    // once across the whole search.
                    var evaluated = new Dictionary<ItemDrop.ItemData.SharedData, bool>();
                    destination = instance.bankPages.FindMatchingPage(page, step, item =>
                    {
                        if (!evaluated.TryGetValue(item.m_shared, out bool found))
                        {
                            evaluated.Add(item.m_shared, found = matches(item));
                        }
                        return found;
                    });
                    // FindMatchingPage returns the starting page when nothing matches in that
                    // direction, which is shown as a search miss.
                    if (destination == page)
                    {
                        QuartermasterSearch.ShowPageSearchMiss(step);
                        return;
                    }
                }
                instance.SetVaultPage(instance.GetBankPage(destination));
                instance.vaultPage = destination;
                RefreshBankGrid(InventoryGui.instance, instance.vault);
            }
            catch (Exception error)
            {
                instance.ReportPendingVault(error);
            }
        }

        static void RefreshBankGrid(InventoryGui gui, Inventory page)
        {
            // Any native drag is cancelled before the grid is rebound, so a drag does not outlive
            // the page it started on.
            SharedVaultLink.CancelNativeDrag(gui);
            gui.ContainerGrid.UpdateInventory(page, null, null);
        }

        /// <summary>
        /// Keeps vault and the active banker's container pointing at the same page, so GetInventory
        /// and the displayed grid agree.
        /// </summary>
        void SetVaultPage(Inventory page)
        {
            vault = page;
            if (active && active.TryGetComponent(out Container container))
            {
                ContainerInventory(container) = page;
            }
        }

        /// <summary>
        /// Uses 'is null' rather than Unity equality, so a destroyed editor still counts as a
        /// pending edit. Flush then rejects it through its Unity check instead of silently saving.
        /// </summary>
        bool HasHostEdit => !(vaultEditor is null);

        /// <summary>
        /// DvergrContent.Apply receives RegisterPiece as a callback. The loop then patches only
        /// types marked HarmonyPatch that sit in BankCapacity's namespace or are nested in this
        /// class or in QuartermasterSearch.
        /// </summary>
        void Awake()
        {
            instance = this;
            Harmony harmony = new Harmony(Id);
            DvergrContent.Apply(harmony, new FolderHost(Logger,
                Path.GetDirectoryName(Info.Location)), RegisterPiece);
            foreach (var type in typeof(QuartermasterPlugin).Assembly.GetTypes())
            {
                if ((type.Namespace == typeof(BankCapacity).Namespace ||
                     type.DeclaringType == typeof(QuartermasterPlugin) ||
                     type.DeclaringType == typeof(QuartermasterSearch)) &&
                    type.IsDefined(typeof(HarmonyPatch), false))
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
            }
        }

        void OnDestroy()
        {
            // UnpatchAll with this id removes only the patches made under this plugin's Harmony
            // id.
            new Harmony(Id).UnpatchAll(Id);
            instance = null;
        }

        /// <summary>
        /// Prices default to UpgradeCost unless given: crafters cost 250, 500 and 1000 Coins, and
        /// the guard and mages cost 220, 540 and 680.
        /// </summary>
        void RegisterPiece()
        {
            RegisterDvergrPiece("Solrenia_DvergrQuartermaster", "Dvergr Banker",
                "Access the shared inventory bank.", prefab =>
                {
                    prefab.AddComponent<QuartermasterPiece>();
                }, DvergrPresentation.Role.Banker);
            RegisterMerchant("Solrenia_DvergrCropMerchant", "Crop Merchant",
                "Buys crops and seeds. Sells cultivators and seeds you have found.",
                DvergrMerchant.Shop.Crops, DvergrPresentation.Role.Grower);
            RegisterMerchant("Solrenia_DvergrHuntsman", "Dvergr Huntsman",
                "Buys meat and hunting supplies. Sells bows and crossbows.",
                DvergrMerchant.Shop.Hunting, DvergrPresentation.Role.Huntsman);
            RegisterMerchant("Solrenia_DvergrTrophyMerchant", "Trophy Merchant",
                "Buys trophies and treasure.", DvergrMerchant.Shop.Trophies,
                DvergrPresentation.Role.TrophyTrader);
            RegisterMerchant("Solrenia_DvergrGoodsMerchant", "Goods Merchant",
                "Buys surplus goods at salvage prices. Sells wood, stone and metal.",
                DvergrMerchant.Shop.Goods, DvergrPresentation.Role.GoodsTrader);
            // Roggi is world-only, so it gets no build investment component and is added as a
            // prefab rather than to the hammer.
            RegisterDvergrPiece("Solrenia_DvergrRoggi", "Roggi",
                "Goods merchant and guide to Dvergr Allies.",
                prefab =>
                {
                    DvergrMerchant.Attach(prefab, DvergrMerchant.Shop.Goods);
                    Roggi.MakePermanent(prefab);
                }, DvergrPresentation.Role.Roggi, UpgradeCost,
                category: Piece.PieceCategory.Furniture, sourcePrefab: "sign",
                worldOnly: true);
            RegisterCraftingDvergr("Solrenia_DvergrCrafter", "Dvergr Crafter",
                "piece_workbench", "Workbench", UpgradeCost,
                DvergrPresentation.Role.Crafter);
            RegisterCraftingDvergr("Solrenia_DvergrSmith", "Dvergr Smith",
                "forge", "Forge", 500, DvergrPresentation.Role.Smith);
            RegisterCraftingDvergr("Solrenia_DvergrMasterSmith", "Dvergr Master Smith",
                "blackforge", "Black Forge", 1000,
                DvergrPresentation.Role.MasterSmith);
            RegisterDvergrPiece("Solrenia_DvergrCrossbowGuard", "Dvergr Crossbow Guard",
                "Holds a position against hostile creatures. Costs no ammunition.",
                prefab => DvergrDefense.Attach(prefab,
                    DvergrDefense.Kind.Crossbow), DvergrPresentation.Role.Guard,
                price: 220, category: Piece.PieceCategory.Misc);
            RegisterDvergrPiece("Solrenia_DvergrFrostMage", "Dvergr Frost Mage",
                "Slows hostile creatures with frost. Hire after defeating Bonemass.",
                prefab => DvergrDefense.Attach(prefab,
                    DvergrDefense.Kind.Frost), DvergrPresentation.Role.FrostMage,
                price: 540, category: Piece.PieceCategory.Misc);
            RegisterDvergrPiece("Solrenia_DvergrEmberMage", "Dvergr Ember Mage",
                "Burns hostile creatures with fire. Hire after defeating Moder.",
                prefab => DvergrDefense.Attach(prefab,
                    DvergrDefense.Kind.Ember), DvergrPresentation.Role.EmberMage,
                price: 680, category: Piece.PieceCategory.Misc);
            DvergrEscort.RegisterAll(RenderHammerIcon);
            NomadCamp.Register();
            NomadLongship.Register();
        }

        void RegisterMerchant(string id, string name, string description,
            DvergrMerchant.Shop shop, DvergrPresentation.Role role)
        {
            RegisterDvergrPiece(id, name, description,
                prefab => DvergrMerchant.Attach(prefab, shop), role);
        }

        /// <summary>
        /// Skips the piece and logs an error when the native station prefab or its CraftingStation
        /// is missing. The upgrade maximum is 1 plus the number of legacy upgrades registered for
        /// that station.
        /// </summary>
        void RegisterCraftingDvergr(string prefabName, string name,
            string nativePrefab, string stationName, int price,
            DvergrPresentation.Role role)
        {
            GameObject interior = DvergrContent.Find(nativePrefab);
            CraftingStation station = interior
                ? interior.GetComponent<CraftingStation>() : null;
            if (!station)
            {
                Logger.LogError($"Cannot register {name}. Missing Valheim crafting station {nativePrefab}.");
                return;
            }
            int maximum = 1 + DvergrCrafting.RegisterLegacyUpgrades(station, name);
            RegisterDvergrPiece(prefabName, name,
                $"Craft and repair at a {stationName}. Offer Coins to upgrade.", prefab =>
                {
                    DvergrCrafting.Attach(prefab, maximum);
                }, role, price, category: Piece.PieceCategory.Crafting,
                sourcePrefab: nativePrefab);
        }

        /// <summary>
        /// Clones sourcePrefab (a sign by default) and makes Coins its only cost, not refunded on
        /// removal. It lifts biome, ground, floor and dungeon placement limits, removes the Sign
        /// component, and replaces the visible model with a copy of the Dverger body.
        /// </summary>
        void RegisterDvergrPiece(string prefabName, string name,
            string description, Action<GameObject> attach,
            DvergrPresentation.Role role, int price = UpgradeCost,
            Piece.PieceCategory category = Piece.PieceCategory.Furniture,
            string sourcePrefab = "sign", bool worldOnly = false)
        {
            GameObject prefab = DvergrContent.Clone(prefabName,
                DvergrContent.Find(sourcePrefab));
            if (!worldOnly)
            {
                prefab.AddComponent<DvergrBuildInvestment>();
            }
            Piece piece = prefab.GetComponent<Piece>();
            piece.m_name = name;
            piece.m_description = description;
            piece.m_category = category;
            piece.m_resources = new[]
            {
                new Piece.Requirement
                {
                    m_resItem = DvergrContent.Find("Coins").GetComponent<ItemDrop>(),
                    m_amount = price,
                    m_recover = false
                }
            };
            piece.m_craftingStation = null;
            piece.m_onlyInBiome = Heightmap.Biome.None;
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            piece.m_cultivatedGroundOnly = false;
            piece.m_notOnFloor = false;
            piece.m_allowedInDungeons = true;
            Sign sign = prefab.GetComponent<Sign>();
            if (sign) UnityEngine.Object.DestroyImmediate(sign);

            GameObject source = DvergrContent.Find("Dverger");
            // Voice is static and is rewritten on every registration with the same Dverger idle
            // sound, or null if that prefab is absent.
            QuartermasterPiece.Voice = source
                ? source.GetComponent<BaseAI>()?.m_idleSound : null;
            Animator bodyAnimator = source
                ? source.GetComponentInChildren<Animator>(true) : null;
            // Only an animator on a child object is copied, so the clone receives the body model
            // without the character's root components.
            if (bodyAnimator && bodyAnimator.gameObject != source)
            {
                GameObject visual = UnityEngine.Object.Instantiate(
                    bodyAnimator.gameObject, prefab.transform, false);
                // The two mage roles take the mage's animator controller when DvergerMage exists;
                // otherwise they keep the plain Dverger controller.
                if (role == DvergrPresentation.Role.FrostMage ||
                    role == DvergrPresentation.Role.EmberMage)
                {
                    GameObject mage = DvergrContent.Find("DvergerMage");
                    Animator mageAnimator = mage
                        ? mage.GetComponentInChildren<Animator>(true) : null;
                    if (mageAnimator)
                    {
                        visual.GetComponent<Animator>().runtimeAnimatorController =
                            mageAnimator.runtimeAnimatorController;
                    }
                }
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                // Scripts and colliders copied with the body are destroyed immediately, so no
                // character logic or extra physics runs on the piece.
                foreach (var behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true))
                    UnityEngine.Object.DestroyImmediate(behaviour);
                foreach (var collider in visual.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(collider);
                // Hides every renderer of the source prefab, such as the sign or station model,
                // leaving only the Dvergr body visible.
                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (!renderer.transform.IsChildOf(visual.transform))
                        renderer.enabled = false;
                }
                // Pieces built from a station keep trigger colliders but lose solid ones, so the
                // added box is their only solid collider; sign-based pieces keep theirs.
                if (sourcePrefab != "sign")
                {
                    foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
                        if (!collider.isTrigger) collider.enabled = false;
                }
                BoxCollider box = prefab.AddComponent<BoxCollider>();
                // The box is centred 0.75 up and 1.5 tall, spanning ground level to 1.5 units,
                // with a 0.65 square footprint.
                box.center = new Vector3(0f, 0.75f, 0f);
                box.size = new Vector3(0.65f, 1.5f, 0.65f);
                DvergrPresentation.Dress(visual,
                    source.GetComponent<VisEquipment>(), role);
                if (worldOnly)
                {
                    Roggi.Seat(prefab, visual, box);
                }
                else if (SystemInfo.graphicsDeviceType !=
                         GraphicsDeviceType.Null)
                {
                    RenderHammerIcon(piece, visual);
                }
            }

            // attach runs after the visual is in place, so components it adds can find the dressed
            // body.
            attach(prefab);
            if (worldOnly) DvergrContent.AddPrefab(prefab);
            else DvergrContent.AddHammerPiece(prefab);
        }

        /// <summary>
        /// Poses a temporary copy of the visual and renders it to a sprite. Failures only log and
        /// keep the piece's existing icon, and the copy is always destroyed.
        /// </summary>
        void RenderHammerIcon(Piece piece, GameObject visual)
        {
            GameObject render = Instantiate(visual);
            try
            {
                Animator animator = render.GetComponentInChildren<Animator>(true);
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.Rebind();
                // Update(0) applies the rebound pose before the idle pose is set; Update(.25) then
                // advances into that pose before rendering.
                animator.Update(0f);
                DvergrPresentation.Stand(animator);
                DvergrPresentation.MaintainIdlePose(animator);
                animator.Update(.25f);
                render.GetComponent<DvergrHolding>()?.Pose();
                Sprite icon = BuildIcon.Render(render,
                    Quaternion.Euler(4f, -22f, 0f));
                if (icon) piece.m_icon = icon;
            }
            catch (Exception error)
            {
                Logger.LogWarning(
                    $"Unable to render the Quartermaster's Hammer icon: {error.Message}");
            }
            finally
            {
                DestroyImmediate(render);
            }
        }

        /// <summary>
        /// True only for a server that is not dedicated, meaning a player hosting the world. Only
        /// that instance edits the vault in place.
        /// </summary>
        internal static bool CanUseAuthoritativeWorld()
        {
            return ZNet.instance && ZNet.instance.IsServer() &&
                   !ZNet.instance.IsDedicated();
        }

        /// <summary>
        /// Narrower still: the host has no connected peers and the server is not open to others.
        /// </summary>
        internal static bool CanUseLocalWorld()
        {
            return CanUseAuthoritativeWorld() && !ZNet.IsOpenServer() &&
                   ZNet.instance.GetPeers().Count == 0;
        }

        /// <summary>
        /// Returns false only when the call does not concern the local player's GUI. Every other
        /// case, including failures reported to the player, returns true.
        /// </summary>
        internal static bool Open(QuartermasterPiece piece, Humanoid user,
            bool quoteUpgrade = false)
        {
            if (!instance || user != Player.m_localPlayer || !ZNet.instance ||
                !InventoryGui.instance)
            {
                return false;
            }
            // Clients ask the host through SharedVaultLink; a dedicated server, or a failed
            // request, gets the unavailable message.
            if (!CanUseAuthoritativeWorld())
            {
                if (!ZNet.instance.IsServer() && SharedVaultLink.Request(
                    piece, quoteUpgrade))
                {
                    return true;
                }
                user.Message(MessageHud.MessageType.Center,
                    "Shared vault data is unavailable.");
                return true;
            }
            // The host cannot open the bank while a remote client holds it.
            if (SharedVaultLink.HasRemoteBankUser())
            {
                user.Message(MessageHud.MessageType.Center, "The bank is in use.");
                return true;
            }
            try
            {
                instance.EnsureVault();
                Container view = BankInventoryView(piece);
                // Opening a different banker first hides the GUI, which closes the previous one
                // through the SetInUse patch.
                if (instance.active && instance.active != piece)
                {
                    InventoryGui.instance.Hide();
                }
                // Only a fresh open resets to page 0; reopening while a banker is still active
                // keeps the current page.
                if (!instance.active)
                {
                    instance.vault = instance.GetBankPage(0);
                    instance.vaultPage = 0;
                }
                instance.active = piece;
                ContainerInventory(view) = instance.vault;
                InventoryGui.instance.Show(view);
                QuartermasterSearch.Open(InventoryGui.instance, view);
                piece.PlayVoice();
                // A full vault always triggers the upgrade offer, as does an explicit quote from
                // offering Coins.
                bool vaultFull = instance.bankPages.IsFull(instance.tier);
                if (quoteUpgrade || vaultFull)
                {
                    instance.OfferLocalUpgrade(piece, (Player)user, vaultFull);
                }
            }
            catch (Exception error)
            {
                instance.Logger.LogError(error);
                user.Message(MessageHud.MessageType.Center, "The Banker could not load storage.");
            }
            return true;
        }

        /// <summary>
        /// Encodes tier and pages without receipts, for sending to a client; only a server may call
        /// it.
        /// </summary>
        internal static byte[] CreateSharedSnapshot()
        {
            if (!instance || !ZNet.instance || !ZNet.instance.IsServer())
                throw new InvalidOperationException(
                    "Only the world host can read authoritative vault data.");
            instance.EnsureVault();
            return instance.EncodeVault();
        }

        /// <summary>
        /// bankFull is reported alongside the page bytes so the client can show the upgrade prompt.
        /// </summary>
        internal static byte[] CreateBankPageSnapshot(int page, out bool bankFull)
        {
            if (!instance || !ZNet.instance || !ZNet.instance.IsServer())
                throw new InvalidOperationException(
                    "Only the world host can read authoritative bank data.");
            instance.EnsureVault();
            bankFull = instance.bankPages.IsFull(instance.tier);
            return instance.EncodeBankPage(page);
        }

        /// <summary>
        /// A page with height 0 at the current tier does not exist and is rejected before
        /// searching.
        /// </summary>
        internal static int FindSharedBankPage(int page, BankPageSearch search)
        {
            instance.EnsureVault();
            if (BankCapacity.PageHeight(instance.tier, page) == 0)
                throw new ArgumentOutOfRangeException(nameof(page));
            return instance.bankPages.FindMatchingPage(page, search.Direction,
                search.Matches);
        }

        /// <summary>
        /// Passes ObserveVaultPage so a page created on demand gets the same change tracking as
        /// loaded ones.
        /// </summary>
        Inventory GetBankPage(int page)
        {
            return bankPages.GetPage(tier, page, ObserveVaultPage);
        }

        /// <summary>
        /// Layout is tier, page, then the page inventory. DecodeBankPage reads the same order, and
        /// the digest of these bytes is what clients echo as expectedDigest.
        /// </summary>
        byte[] EncodeBankPage(int page)
        {
            var inventory = GetBankPage(page);
            var package = new ZPackage();
            package.Write(tier);
            package.Write(page);
            BankVaultPages.WriteInventory(package, inventory);
            return package.GetArray();
        }

        /// <summary>
        /// A fresh BankVaultPages is used only to build an empty inventory of the right shape for
        /// that tier and page. Trailing bytes after the inventory are rejected.
        /// </summary>
        internal static Inventory DecodeBankPage(byte[] data, out int tier,
            out int page)
        {
            var package = new ZPackage(data);
            tier = package.ReadInt();
            page = package.ReadInt();
            var bank = new BankVaultPages();
            var inventory = bank.GetPage(tier, page);
            BankVaultPages.ReadInventory(package, inventory);
            if (package.GetPos() != package.Size()) throw new
                InvalidDataException("Unexpected bank page bytes.");
            return inventory;
        }

        internal static SharedVaultReceipt GetPendingWithdrawal(string owner)
        {
            instance.EnsureVault();
            return instance.pendingWithdrawals.TryGetValue(owner, out var pending) ? pending : null;
        }

        /// <summary>
        /// Refuses when the owner already has a pending withdrawal, when the pending cap is
        /// reached, or when the client's digest differs from the page's current encoding, meaning
        /// the client acted on a stale view.
        /// </summary>
        internal static SharedVaultReceipt ReserveWithdrawal(string owner,
            byte[] expectedDigest, Vector2i slot, int? amount, int page)
        {
            instance.EnsureVault();
            if (instance.pendingWithdrawals.ContainsKey(owner) ||
                instance.pendingWithdrawals.Count >= SharedVaultReceipt.MaxPending ||
                !SharedVaultReceipt.Digest(instance.EncodeBankPage(page))
                    .AsSpan().SequenceEqual(expectedDigest))
            {
                return null;
            }
            var inventory = instance.GetBankPage(page);
            var items = inventory.GetAllItems();
            var stack = inventory.GetItemAt(slot.x, slot.y);
            if (stack == null || stack.m_shared.m_questItem) return null;
            int available = stack.m_stack;
            // A null amount takes the whole stack. With a stack of 20, amount 5 saves a clone of 5
            // and leaves 15; amount 20 moves the original object out of the page.
            int quantity = amount ?? available;
            if (quantity <= 0 || quantity > available) return null;
            bool wholeStack = quantity == available;
            var item = wholeStack ? stack : stack.Clone();
            item.m_stack = quantity;
            var payload = new ZPackage();
            item.Save(payload);
            byte[] encodedItem = payload.GetArray();
            // Size is checked before any change, so an oversized item leaves the page untouched.
            if (encodedItem.LongLength > SharedVaultReceipt.MaxItemBytes) return null;
            var receipt = new SharedVaultReceipt(Guid.NewGuid(), encodedItem, false);
            int index = items.IndexOf(stack);
            if (wholeStack) items.RemoveAt(index);
            else stack.m_stack -= quantity;
            instance.pendingWithdrawals.Add(owner, receipt);
            // The removal and the receipt are saved together. If the save throws, both are undone,
            // with the stack reinserted at its old index or its count restored.
            try { instance.SaveVault(); }
            catch
            {
                instance.pendingWithdrawals.Remove(owner);
                if (wholeStack) items.Insert(index, stack);
                else stack.m_stack = available;
                throw;
            }
            // The page change event fires only after a successful save, and NotifyCommittedPage
            // stops it from marking a host edit.
            instance.NotifyCommittedPage(inventory);
            return receipt;
        }

        /// <summary>
        /// Validates every requested slot before changing anything: each slot must be distinct,
        /// transferable and hold at least the requested quantity. Any bad entry rejects the whole
        /// request.
        /// </summary>
        internal static SharedVaultReceipt ReserveBulkWithdrawal(
            string owner, byte[] expectedDigest,
            (Vector2i Slot, int Quantity)[] requested, int page)
        {
            instance.EnsureVault();
            if (instance.pendingWithdrawals.ContainsKey(owner) ||
                instance.pendingWithdrawals.Count >= SharedVaultReceipt.MaxPending ||
                !SharedVaultReceipt.Digest(instance.EncodeBankPage(page))
                    .AsSpan().SequenceEqual(expectedDigest))
            {
                return null;
            }
            var inventory = instance.GetBankPage(page);
            var items = inventory.GetAllItems();
            var slots = new HashSet<Vector2i>();
            var changes = new List<(ItemDrop.ItemData Item, int Available, int Quantity)>(
                requested.Length);
            var payload = VaultBatch.BeginItems(requested.Length);
            foreach (var request in requested)
            {
                var stack = inventory.GetItemAt(
                    request.Slot.x, request.Slot.y);
                if (!slots.Add(request.Slot) ||
                    !VaultBatch.IsTransferable(stack) ||
                    request.Quantity <= 0 ||
                    request.Quantity > stack.m_stack) return null;
                byte[] encoded = VaultBatch.SerializeStack(
                    stack, request.Quantity);
                // The 4 covers the length prefix written ahead of each encoded entry, so the total
                // stays within MaxPayloadBytes.
                if (encoded.LongLength > SharedVaultReceipt.MaxItemBytes ||
                    (long)payload.Size() + 4 + encoded.LongLength > VaultBatch.MaxPayloadBytes)
                    return null;
                payload.Write(encoded);
                changes.Add((stack, stack.m_stack, request.Quantity));
            }
            var receipt = new SharedVaultReceipt(
                Guid.NewGuid(), payload.GetArray(), true);
            // The item list is copied before the stacks change, so a failed save can restore both
            // the contents and their order.
            var before = items.ToArray();
            foreach (var change in changes)
            {
                if (change.Quantity == change.Available)
                    items.Remove(change.Item);
                else
                    change.Item.m_stack -= change.Quantity;
            }
            instance.pendingWithdrawals.Add(owner, receipt);
            try { instance.SaveVault(); }
            catch
            {
                instance.pendingWithdrawals.Remove(owner);
                foreach (var change in changes) change.Item.m_stack = change.Available;
                items.Clear();
                items.AddRange(before);
                throw;
            }
            instance.NotifyCommittedPage(inventory);
            return receipt;
        }

        /// <summary>
        /// Ignores acknowledgements whose id is not the owner's current pending withdrawal. On
        /// success it records the withdrawal id while keeping the owner's last deposit id.
        /// </summary>
        internal static void AcknowledgeWithdrawal(string owner, Guid id)
        {
            var pending = GetPendingWithdrawal(owner);
            if (pending == null || pending.Id != id) return;
            instance.ownerSaves.TryGetValue(owner, out var previous);
            instance.ownerSaves[owner] = new VaultOwnerSave(previous.Deposit, id);
            instance.pendingWithdrawals.Remove(owner);
            // If saving fails, the pending receipt and the previous owner record are both restored
            // before rethrowing.
            try { instance.SaveVault(); }
            catch
            {
                instance.pendingWithdrawals.Add(owner, pending);
                instance.RestoreOwnerSave(owner, previous);
                throw;
            }
        }

        /// <summary>
        /// Owners with no record always match. Otherwise the saved deposit must be empty or equal
        /// one of the two deposit ids. The saved withdrawal must be empty, equal the reported one,
        /// or the reported id must be the owner's still-pending withdrawal.
        /// </summary>
        internal static bool MatchesCharacterSave(string owner, Guid deposit,
            Guid pendingDeposit, Guid withdrawal)
        {
            instance.EnsureVault();
            if (!instance.ownerSaves.TryGetValue(owner, out var saved)) return true;
            if (saved.Deposit != Guid.Empty && saved.Deposit != deposit &&
                saved.Deposit != pendingDeposit) return false;
            return saved.Withdrawal == Guid.Empty || saved.Withdrawal == withdrawal ||
                   instance.pendingWithdrawals.TryGetValue(owner, out var pending) &&
                   pending.Id == withdrawal;
        }

        /// <summary>
        /// A record with two empty ids is treated as no entry and removed rather than stored.
        /// </summary>
        void RestoreOwnerSave(string owner, VaultOwnerSave previous)
        {
            if (previous.Deposit == Guid.Empty && previous.Withdrawal == Guid.Empty)
                ownerSaves.Remove(owner);
            else ownerSaves[owner] = previous;
        }

        /// <summary>
        /// Rejects a stale digest or a plan of Reject. Otherwise it swaps, merges, moves or splits.
        /// For example, moving 4 of a 10-stack to an empty slot leaves 6 and adds a clone of 4
        /// there.
        /// </summary>
        internal static bool RearrangeVault(byte[] expectedDigest,
            Vector2i from, Vector2i to, int amount, int page)
        {
            instance.EnsureVault();
            if (!SharedVaultReceipt.Digest(instance.EncodeBankPage(page)).AsSpan()
                .SequenceEqual(expectedDigest)) return false;
            var inventory = instance.GetBankPage(page);
            var source = inventory.GetItemAt(from.x, from.y);
            var plan = VaultStackTransfer.PlanRearrangement(
                inventory, source, to, amount, out int quantity);
            if (plan == VaultStackTransfer.Rearrangement.Reject) return false;
            var destination = inventory.GetItemAt(to.x, to.y);
            int sourceQuantity = source.m_stack;
            int destinationQuantity = destination?.m_stack ?? 0;
            var items = inventory.GetAllItems();
            // In the Merge case this holds the index of a source stack that became empty and was
            // removed, so rollback can reinsert it in place.
            int createdIndex = -1;
            ItemDrop.ItemData created = null;
            if (plan == VaultStackTransfer.Rearrangement.Swap)
            {
                source.m_gridPos = to;
                destination.m_gridPos = from;
            }
            else if (plan == VaultStackTransfer.Rearrangement.Merge)
            {
                destination.m_stack += quantity;
                source.m_stack -= quantity;
                if (source.m_stack == 0)
                {
                    createdIndex = items.IndexOf(source);
                    items.RemoveAt(createdIndex);
                }
            }
            else if (quantity == sourceQuantity)
            {
                source.m_gridPos = to;
            }
            else
            {
                created = source.Clone();
                created.m_stack = quantity;
                created.m_gridPos = to;
                source.m_stack -= quantity;
                items.Add(created);
            }
            // On a save failure every piece of state captured above is restored: the clone is
            // removed, the source's position and count are reset, and the destination's count is
            // reset.
            try { instance.SaveVault(); }
            catch
            {
                if (created != null) items.Remove(created);
                source.m_gridPos = from;
                source.m_stack = sourceQuantity;
                if (createdIndex >= 0) items.Insert(createdIndex, source);
                if (destination != null)
                {
                    destination.m_gridPos = to;
                    destination.m_stack = destinationQuantity;
                }
                throw;
            }
            instance.NotifyCommittedPage(inventory);
            return true;
        }

        /// <summary>
        /// Returns 0 for an owner with no deposit yet, so that owner's first valid sequence is 1.
        /// </summary>
        internal static long LastDepositSequence(string owner)
        {
            instance.EnsureVault();
            return instance.depositReceipts.TryGetValue(owner, out var receipt) ? receipt.Sequence : 0;
        }

        /// <summary>
        /// Deposits must arrive in order, one per sequence. If the last sequence is 7, a repeat of
        /// 7 with the same id returns the stored outcome, 8 is processed, and 9 or 0 returns Retry.
        /// </summary>
        internal static VaultTransferOutcome CommitSharedDeposit(string owner,
            long sequence, Guid id, byte[] payload, bool batch, int page,
            bool upgrade)
        {
            instance.EnsureVault();
            var deposits = instance.depositReceipts;
            bool receiptKnown = deposits.TryGetValue(owner, out var receipt);
            // For an unknown owner the receipt holds defaults with Sequence 0, so a sequence of 0
            // gets Retry.
            if (sequence == receipt.Sequence)
                return receiptKnown && id == receipt.Id
                    ? receipt.Outcome
                    : VaultTransferOutcome.Retry;
            // New owners are refused once 100000 owners hold receipts; known owners are not
            // limited.
            if (sequence <= 0 || sequence - 1 != receipt.Sequence ||
                id == Guid.Empty || !receiptKnown && deposits.Count >= 100000)
                return VaultTransferOutcome.Retry;
            // Stays Returned unless something is actually placed or the tier is raised; the
            // receipt still records that result for retries.
            var outcome = VaultTransferOutcome.Returned;
            int originalTier = instance.tier;
            ItemDrop.ItemData createdVaultItem = null;
            int originalVaultQuantity = 0;
            VaultInventoryPlan stackPlan = null;
            var inventory = BankCapacity.PageHeight(originalTier, page) > 0
                ? instance.GetBankPage(page) : null;
            var bank = inventory?.GetAllItems();
            if (batch && inventory != null)
            {
                var stacks = VaultBatch.ReadItems(payload);
                if (stacks == null) return VaultTransferOutcome.Retry;
                stackPlan = VaultBatch.PlanStackDeposit(inventory, stacks);
            }
            else if (upgrade)
            {
                if (!BankUpgradePayment.TryRead(payload, out int from,
                        out var coins)) return VaultTransferOutcome.Retry;
                // The tier rises only when the payment names the tier the client saw. A payment
                // against an older tier is recorded as Returned.
                if (from == originalTier && originalTier < int.MaxValue)
                {
                    instance.tier++;
                    outcome = VaultTransferOutcome.Accepted;
                }
            }
            else if (!batch && inventory != null)
            {
                ItemDrop.ItemData source = ReadVaultDeposit(payload, out var requested);
                if (source == null) return VaultTransferOutcome.Retry;
                if (requested.HasValue)
                {
                    if (VaultStackTransfer.TryPlace(inventory, requested.Value, source,
                        out createdVaultItem, out originalVaultQuantity))
                    {
                        outcome = VaultTransferOutcome.Accepted;
                    }
                }
                else
                {
                    // Without a requested slot, the whole stack must fit; a partial fit is not
                    // applied and the deposit is Returned.
                    var first = new VaultInventoryPlan(inventory);
                    if (first.Stage(source, source.m_stack, null) == source.m_stack)
                    {
                        stackPlan = first;
                    }
                }
            }
            stackPlan?.Apply();
            if (stackPlan != null) outcome = VaultTransferOutcome.Accepted;
            instance.ownerSaves.TryGetValue(owner, out var previousSave);
            // The deposit id and receipt are recorded whatever the outcome, so the same sequence
            // always returns the same answer.
            instance.ownerSaves[owner] = new VaultOwnerSave(id, previousSave.Withdrawal);
            deposits[owner] = (sequence, id, outcome);
            try { instance.SaveVault(); }
            catch
            {
                // Rollback undoes the tier change, the staged plan and the single placement, where
                // a stack that did not exist before is removed. It also restores the previous
                // receipt and owner record.
                instance.tier = originalTier;
                stackPlan?.Revert();
                if (createdVaultItem != null)
                {
                    if (originalVaultQuantity > 0)
                    {
                        createdVaultItem.m_stack = originalVaultQuantity;
                    }
                    else
                    {
                        bank.Remove(createdVaultItem);
                    }
                }
                if (receiptKnown) deposits[owner] = receipt; else deposits.Remove(owner);
                instance.RestoreOwnerSave(owner, previousSave);
                throw;
            }
            // A tier change can change page shapes, so the displayed page is looked up again for
            // the new tier.
            if (instance.tier != originalTier)
            {
                instance.SetVaultPage(instance.GetBankPage(instance.vaultPage));
            }
            if (createdVaultItem != null || stackPlan != null)
            {
                instance.NotifyCommittedPage(inventory);
            }
            return outcome;
        }

        /// <summary>
        /// Rejects the payload when bytes remain after the one encoded item.
        /// </summary>
        internal static ItemDrop.ItemData ReadTransferredItem(byte[] payload)
        {
            var package = new ZPackage(payload);
            var item = DecodeTransferredItem(package);
            return package.GetPos() == package.Size() ? item : null;
        }

        /// <summary>
        /// After the item, exactly 8 more bytes are read as a requested slot, two ints. Any other
        /// leftover length leaves bytes unread and the item is rejected.
        /// </summary>
        internal static ItemDrop.ItemData ReadVaultDeposit(
            byte[] payload, out Vector2i? requestedSlot)
        {
            var package = new ZPackage(payload);
            var item = DecodeTransferredItem(package);
            requestedSlot = package.Size() - package.GetPos() == 8
                ? (Vector2i?)package.ReadVector2i() : null;
            return package.GetPos() == package.Size() ? item : null;
        }

        /// <summary>
        /// Rejects unknown prefabs, quest items, equipped items, and counts below 1 or above the
        /// prefab's max stack. It then replaces the shared data with the prefab's own, so sent
        /// shared fields are not kept.
        /// </summary>
        static ItemDrop.ItemData DecodeTransferredItem(ZPackage package)
        {
            (int prefab, var item) = ItemDrop.ItemData.Load(
                package, Version.Item.QuestItem);
            var prefabObject = ObjectDB.instance.GetItemPrefab(prefab);
            var drop = prefabObject ? prefabObject.GetComponent<ItemDrop>() : null;
            if (!drop || drop.m_itemData.m_shared.m_questItem ||
                item.m_equipped || item.m_stack < 1 ||
                item.m_stack > drop.m_itemData.m_shared.m_maxStackSize)
            {
                return null;
            }
            item.m_dropPrefab = prefabObject;
            item.m_shared = drop.m_itemData.m_shared;
            return item;
        }

        bool IsLoadedWorld(long? worldId) =>
            worldId.HasValue && loadedWorldId == worldId &&
            ReferenceEquals(loadedWorldScene, ZoneSystem.instance);

        /// <summary>
        /// Loads the vault when the world or scene changed. While a host transfer or host edit is
        /// pending, Flush must succeed first or an IOException blocks the caller.
        /// </summary>
        void EnsureVault()
        {
            long worldId = ZNet.instance.GetWorldUID();
            if (!IsLoadedWorld(worldId)) LoadVault(worldId);
            if (hostTransfer != null || HasHostEdit)
            {
                if (!Flush())
                    throw new IOException(
                        "The previous Quartermaster transfer is still waiting to save.");
            }
        }

        static string HostTransferPath(long world) =>
            WorldSaveCheckpoint.PathFor(world, "vault") + ".host-transfer";

        /// <summary>
        /// Returns true when there is nothing to recover. A transfer file on disk, or a pending
        /// edit in the loaded world, forces EnsureVault to try finishing it; failure is reported
        /// and returns false.
        /// </summary>
        internal static bool RecoverHostVault()
        {
            if (!instance || !CanUseAuthoritativeWorld()) return true;
            long world = ZNet.instance.GetWorldUID();
            try
            {
                if (File.Exists(HostTransferPath(world)) ||
                    instance.IsLoadedWorld(world) &&
                    (instance.hostTransfer != null || instance.HasHostEdit))
                {
                    instance.EnsureVault();
                }
                return true;
            }
            catch (Exception error)
            {
                instance.ReportPendingVault(error);
                return false;
            }
        }

        /// <summary>
        /// A missing file leaves package null and the readers produce an empty vault. Sections are
        /// read in the same order that EncodeVault(true) writes them.
        /// </summary>
        void LoadVault(long worldId)
        {
            string path = WorldSaveCheckpoint.PathFor(worldId, "vault");
            var checkpoint = WorldSaveCheckpoint.Open(path, "vault");
            ZPackage package = null;
            using (FileStream stream = checkpoint.OpenRead())
            {
                if (stream != null)
                {
                    // The checked cast throws for a file larger than int.MaxValue bytes instead of
                    // reading a truncated length.
                    int size = checked((int)stream.Length);
                    using (var reader = new BinaryReader(stream))
                    {
                        byte[] data = reader.ReadBytes(size);
                        if (data.Length != size)
                            throw new EndOfStreamException("Incomplete vault file.");
                        package = new ZPackage(data);
                    }
                }
            }
            var loaded = BankVaultPages.Read(package, out int loadedTier);
            var pendingLoad = SharedVaultReceipt.ReadPending(package);
            var depositsLoad = SharedVaultReceipt.ReadDeposits(package);
            var savesLoad = VaultOwnerSave.Read(package);
            var transferLoad = HostVaultTransfer.Read(HostTransferPath(worldId));
            // The read is accepted only after all sections, including the transfer file, parsed
            // without throwing.
            checkpoint.AcceptRead();
            SetVault(loaded, loadedTier, pendingLoad, depositsLoad, savesLoad);
            vaultSave = checkpoint;
            loadedWorldId = worldId;
            loadedWorldScene = ZoneSystem.instance;
            hostTransfer = transferLoad;
            // A transfer file found at load is replayed by Flush rather than waiting for a new
            // character save.
            recoveringHostTransfer = transferLoad != null;
            hostCharacterSaved = false;
        }

        /// <summary>
        /// Replaces all in-memory vault state at once, shows page 0, and attaches change tracking
        /// to every loaded page. It clears dirty and the editor because this state matches what is
        /// on disk.
        /// </summary>
        void SetVault(BankVaultPages loaded, int loadedTier,
            Dictionary<string, SharedVaultReceipt> receipts,
            Dictionary<string, (long Sequence, Guid Id,
                VaultTransferOutcome Outcome)> deposits,
            Dictionary<string, VaultOwnerSave> characterSaves)
        {
            bankPages = loaded;
            SetVaultPage(loaded.GetPage(
                loadedTier, vaultPage = 0, null));
            foreach (var page in loaded.Inventories) ObserveVaultPage(page);
            pendingWithdrawals = receipts;
            depositReceipts = deposits;
            ownerSaves = characterSaves;
            tier = loadedTier;
            dirty = false;
            vaultEditor = null;
        }

        /// <summary>
        /// Any change to any page sets dirty. Only changes to the displayed page while the host
        /// bank is open record the local player as the editor.
        /// </summary>
        void ObserveVaultPage(Inventory inventory)
        {
            inventory.m_onChanged += () =>
            {
                dirty = true;
                if (active && vault == inventory) vaultEditor = Player.m_localPlayer;
            };
        }

        /// <summary>
        /// Raises the change event so open grids refresh, then restores dirty and the editor. This
        /// change is already on disk and is not a host edit.
        /// </summary>
        void NotifyCommittedPage(Inventory inventory)
        {
            bool dirty = this.dirty;
            Player editor = vaultEditor;
            try { NotifyInventoryChanged(inventory); }
            finally
            {
                this.dirty = dirty;
                vaultEditor = editor;
            }
        }

        /// <summary>
        /// Null data decodes to the default empty vault; only the first page is returned.
        /// </summary>
        internal static Inventory DecodeVault(byte[] data, out int loadedTier)
        {
            var pages = BankVaultPages.Read(data == null ? null : new ZPackage(data),
                out loadedTier);
            return pages.GetPage(loadedTier, 0);
        }

        /// <summary>
        /// Receipts and owner records are written only for the vault file; client snapshots carry
        /// pages and tier alone.
        /// </summary>
        byte[] EncodeVault(bool includeReceipts = false)
        {
            var package = new ZPackage();
            bankPages.Write(package, tier);
            if (includeReceipts)
            {
                SharedVaultReceipt.WritePending(package, pendingWithdrawals);
                SharedVaultReceipt.WriteDeposits(package, depositReceipts);
                VaultOwnerSave.Write(package, ownerSaves);
            }
            return package.GetArray();
        }

        void SaveVault()
        {
            WriteVaultPayload(EncodeVault(true));
        }

        /// <summary>
        /// The expected revision and callback are passed straight to the checkpoint; the default
        /// expects no particular revision.
        /// </summary>
        void WriteVaultPayload(byte[] data, SaveRevision expected = default,
            Action beforeCommit = null)
        {
            vaultSave.Write(stream => stream.Write(data, 0, data.Length),
                expected, beforeCommit);
        }

        /// <summary>
        /// Retries a pending save at most once per backoff window, and closes the host's bank GUI
        /// when that save fails so no further edits pile up.
        /// </summary>
        void LateUpdate()
        {
            if ((dirty || hostTransfer != null) && ZNet.instance &&
                ZNet.instance.IsServer() && ZNet.instance.GetWorld() is { } world &&
                IsLoadedWorld(world.m_uid) && Time.unscaledTime >= nextSaveAttempt &&
                !Flush() && active && InventoryGui.instance)
            {
                InventoryGui.instance.Hide();
            }
            SharedVaultLink.UpdateRemoteBank();
            WorkshopExchange.Tick();
            if (!active || !InventoryGui.instance) return;
            // Closes the bank GUI if this instance is no longer the listen host while a banker is
            // active.
            if (!CanUseAuthoritativeWorld())
            {
                InventoryGui.instance.Hide();
                return;
            }
        }

        /// <summary>
        /// Tried in this order: nothing pending; replay a recovered transfer; finish once the
        /// character is saved; plain save when no player edit is involved; otherwise prepare a
        /// transfer and save the profile. It returns true only when no transfer is left pending.
        /// </summary>
        bool Flush()
        {
            if (!dirty && hostTransfer == null) return true;
            try
            {
                if (recoveringHostTransfer)
                {
                    FinishHostTransfer(null, true);
                    return true;
                }
                if (hostCharacterSaved && hostTransfer != null)
                {
                    FinishHostTransfer(
                        Game.instance ? Game.instance.GetPlayerProfile() : null,
                        false);
                    return true;
                }
                // A pending transfer or host edit without a live editor cannot be bound to a
                // character, so it fails instead of saving the vault alone.
                if (!vaultEditor)
                {
                    if (hostTransfer != null || HasHostEdit)
                        throw new IOException(
                            "The saved character for this transfer is unavailable.");
                    SaveVault();
                    dirty = false;
                    return true;
                }
                var profile = Game.instance
                    ? Game.instance.GetPlayerProfile() : null;
                // May clear dirty and return with no transfer when the encoded vault equals what
                // is already saved.
                PrepareHostTransfer(profile, vaultEditor);
                if (hostTransfer == null) return true;
                // SavePlayerData re-enters PrepareHostTransfer through its patch, which returns
                // early because the transfer already exists. The Save postfix then calls
                // FinishHostTransfer.
                profile.SavePlayerData(vaultEditor);
                var previousProfile = savingHostProfile;
                savingHostProfile = profile;
                try
                {
                    if (!profile.Save())
                        throw new IOException(
                            "Valheim could not save the character for this vault transfer.");
                }
                finally { savingHostProfile = previousProfile; }
                return hostTransfer == null;
            }
            catch (Exception error)
            {
                ReportPendingVault(error);
                return false;
            }
        }

        /// <summary>
        /// Any failure delays the next automatic attempt by 3 seconds of unscaled time.
        /// </summary>
        void ReportPendingVault(Exception error)
        {
            nextSaveAttempt = Time.unscaledTime + 3f;
            Logger.LogError(error);
            if (Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    "Bank storage has not saved. The transfer is pending.");
            }
        }

        /// <summary>
        /// An existing transfer may only be continued by the same profile file and player id, and
        /// never while recovering. A new one needs a verifiable profile for this player with saving
        /// allowed, from a Local, ThisMachine or Cloud source.
        /// </summary>
        void PrepareHostTransfer(PlayerProfile profile, Player player)
        {
            if (hostTransfer != null)
            {
                if (recoveringHostTransfer || profile == null ||
                    hostTransfer.Actor != profile.GetPlayerID() ||
                    hostTransfer.Profile != profile.GetFilename())
                {
                    throw new IOException(
                        "A different character owns the pending Quartermaster vault transfer.");
                }
                return;
            }
            if (profile == null || profile.GetPlayerID() != player.GetPlayerID() ||
                SaveSystem.HasSessionFlag(SaveSystemSessionFlags.DoNotSave) ||
                profile.m_fileSource != FileHelpers.FileSource.Local &&
                profile.m_fileSource != FileHelpers.FileSource.ThisMachine &&
                profile.m_fileSource != FileHelpers.FileSource.Cloud)
            {
                throw new IOException(
                    "The Quartermaster cannot verify this character save.");
            }
            long world = loadedWorldId.Value;
            if (!ZNet.instance || ZNet.instance.GetWorldUID() != world)
                throw new IOException(
                    "The character has left the Quartermaster vault's world.");
            // If the next revision's digest equals the current one, the vault bytes are unchanged
            // and no transfer is needed.
            byte[] payload = EncodeVault(true);
            SaveRevision after = vaultSave.DescribeNext(payload);
            if (after.Digest == vaultSave.Current.Digest)
            {
                dirty = false;
                vaultEditor = null;
                return;
            }
            if (CharacterSaveCheckpoint.Stage(player, out long characterRevision) == null)
                throw new IOException(
                    "The Quartermaster needs the matching character save for this vault transfer.");
            var transfer = new HostVaultTransfer
            {
                Actor = player.GetPlayerID(),
                Profile = profile.GetFilename(),
                Source = profile.m_fileSource,
                Id = Guid.NewGuid(),
                CharacterRevision = characterRevision,
                Before = vaultSave.Current,
                After = after,
                Vault = payload
            };
            // The transfer file is written before the player is tagged with its id, so a crash
            // after the character saves can still find the vault payload.
            transfer.Write(HostTransferPath(world));
            hostTransfer = transfer;
            hostCharacterSaved = false;
            // The id is stored in the character's custom data, keyed by world, which lets
            // FinishHostTransfer tell whether a saved character carries this transfer.
            player.m_customData[HostVaultTransfer.Key(world)] = transfer.Id.ToString("N");
            CharacterSaveCheckpoint.Observe(player, world, "vault", after);
        }

        /// <summary>
        /// The vault must be at the transfer's Before or After revision. A character carrying the
        /// transfer makes the vault move to After. A character without it is accepted only when
        /// replaying from Before with an unconfirmed character revision, and the transfer is then
        /// dropped.
        /// </summary>
        void FinishHostTransfer(PlayerProfile currentProfile, bool replay)
        {
            var transfer = hostTransfer;
            long world = loadedWorldId.Value;
            bool old = vaultSave.Current.Matches(transfer.Before);
            bool final = vaultSave.Current.Matches(transfer.After);
            if (!old && !final)
                throw new InvalidDataException(
                    "The pending transfer does not match the Quartermaster vault.");
            FileHelpers.FileSource source = currentProfile != null
                ? currentProfile.m_fileSource : transfer.Source;
            // Looks in the current profile's source first, then falls back to the local copy.
            bool found = transfer.TryReadCharacter(world, source, out bool current);
            if (!current && source != FileHelpers.FileSource.Local &&
                transfer.TryReadCharacter(world, FileHelpers.FileSource.Local, out bool local))
            {
                found = true;
                current = local;
            }
            string characterCheckpoint = CharacterSaveCheckpoint.PathFor(transfer.Actor);
            long confirmedCharacter = CharacterSaveCheckpoint.ReadConfirmed(
                characterCheckpoint);
            hostCharacterSaved = current;
            if (!current)
            {
                if (!found || !replay || !old ||
                    confirmedCharacter >= transfer.CharacterRevision)
                    throw new IOException(
                        "Restore the character save that matches the pending Quartermaster vault transfer.");
            }
            else if (old)
            {
                // On replay the stored payload must still produce the recorded After revision
                // before it is written.
                if (replay && !transfer.After.Matches(
                    vaultSave.DescribeNext(transfer.Vault)))
                    throw new InvalidDataException(
                        "The pending Quartermaster vault payload has changed.");
                var package = replay ? new ZPackage(transfer.Vault) : null;
                int replayTier = 0;
                var loaded = replay ? BankVaultPages.Read(package, out replayTier) : null;
                var pendingLoad = replay
                    ? SharedVaultReceipt.ReadPending(package) : null;
                var depositsLoad = replay
                    ? SharedVaultReceipt.ReadDeposits(package) : null;
                var savesLoad = replay
                    ? VaultOwnerSave.Read(package) : null;
                // The character checkpoint is confirmed along with the vault write only when it
                // has not yet reached this revision.
                var afterCommit = confirmedCharacter < transfer.CharacterRevision
                    ? (Action)(() => CharacterSaveCheckpoint.Confirm(
                        characterCheckpoint, transfer.CharacterRevision))
                    : null;
                WriteVaultPayload(transfer.Vault, transfer.After, afterCommit);
                // Only on replay is the written payload also loaded back into memory.
                if (loaded != null)
                {
                    SetVault(loaded, replayTier, pendingLoad, depositsLoad, savesLoad);
                }
            }
            // The transfer file is deleted and all transfer state cleared only after the branches
            // above succeeded; a throw leaves it for another attempt.
            File.Delete(HostTransferPath(world));
            hostTransfer = null;
            recoveringHostTransfer = false;
            hostCharacterSaved = false;
            dirty = false;
            vaultEditor = null;
        }

        /// <summary>
        /// Calls Inventory's non-public Changed method through reflection, with both flags false.
        /// </summary>
        internal static void NotifyInventoryChanged(Inventory inventory)
        {
            AccessTools.Method(typeof(Inventory), "Changed").Invoke(inventory,
                new object[] { false, false });
        }

        /// <summary>
        /// Only Coins offered by the local player lead to the upgrade quote.
        /// </summary>
        internal static bool OfferUpgrade(QuartermasterPiece piece, Humanoid user,
            ItemDrop.ItemData item)
        {
            if (!instance || !ZNet.instance || user != Player.m_localPlayer ||
                item.m_shared.m_name != "$item_coins") return false;
            return Open(piece, user, true);
        }

        void OfferLocalUpgrade(QuartermasterPiece piece, Player player, bool vaultFull)
        {
            if (tier == int.MaxValue)
            {
                player.Message(MessageHud.MessageType.Center,
                    vaultFull ? "The vault is full and fully upgraded." :
                                "Storage is fully upgraded.");
                return;
            }
            // The quoted tier is captured so accepting a stale popup after another upgrade, or
            // after the banker closed, does nothing.
            int quotedTier = tier;
            ShowUpgradeQuote(piece, player, UpgradeCost,
                () =>
                {
                    if (active == piece && quotedTier == tier)
                        Upgrade(player, UpgradeCost);
                }, vaultFull);
        }

        /// <summary>
        /// The accept action runs only if the piece and player still exist, the player is local,
        /// and the piece is under 5 units away.
        /// </summary>
        internal static void ShowUpgradeQuote(QuartermasterPiece piece, Player player,
            int cost, Action onAccept, bool vaultFull = false)
        {
            UnifiedPopup.Push(new YesNoPopup("Upgrade Dvergr Bank",
                (vaultFull ? "The vault is full. " : "") +
                $"Add {SlotsPerTier} stack slots for {cost} Coins?",
                () =>
                {
                    UnifiedPopup.Pop();
                    if (piece && player && player == Player.m_localPlayer &&
                        Vector3.Distance(piece.transform.position,
                                         player.transform.position) < 5f)
                    {
                        onAccept();
                    }
                },
                UnifiedPopup.Pop, true, false));
        }

        /// <summary>
        /// Flushes first so the upgrade starts from a saved vault. Removing Coins and raising the
        /// tier are then recorded as a host edit by this player, tying them to the character save
        /// that holds the smaller Coin count.
        /// </summary>
        void Upgrade(Humanoid user, int quotedCost)
        {
            Inventory backpack = user.GetInventory();
            if (tier == int.MaxValue || quotedCost != UpgradeCost || !Flush()) return;
            if (backpack.CountItems("$item_coins") < quotedCost)
            {
                user.Message(MessageHud.MessageType.Center, $"You need {quotedCost} coins to upgrade.");
                return;
            }
            backpack.RemoveItem("$item_coins", quotedCost);
            tier++;
            SetVaultPage(GetBankPage(vaultPage));
            dirty = true;
            vaultEditor = (Player)user;
            // A failed flush leaves the edit pending and reported; LateUpdate and later calls
            // retry it.
            if (Flush())
            {
                user.Message(MessageHud.MessageType.Center, "Storage upgraded.");
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
        static class KeepWorldSaveAfterHostTransfer
        {
            /// <summary>
            /// A world save is skipped while the pending host transfer or edit for the loaded world
            /// cannot be flushed.
            /// </summary>
            static bool Prefix(ZNet __instance) =>
                !instance ||
                instance.hostTransfer == null && !instance.HasHostEdit ||
                !instance.IsLoadedWorld(__instance.GetWorldUID()) ||
                instance.Flush();
        }

        [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.CheckMove))]
        static class SkipLocalCharacterMigrationCheck
        {
            /// <summary>
            /// Applies only when the game version is exactly 1.0.31.
            /// </summary>
            static bool Prepare() => Version.CurrentVersion ==
                new GameVersion(1, 0, 31);

            static bool Prefix(string saveName, SaveDataType dataType,
                FileHelpers.FileSource source, ref bool __result)
            {
                // Only during Flush's own profile save, and only for that profile's local
                // character file, does CheckMove report false and skip the original.
                if (savingHostProfile == null || saveName !=
                        savingHostProfile.GetFilename() ||
                    dataType != SaveDataType.Character ||
                    source != FileHelpers.FileSource.Local ||
                    !FileHelpers.LocalStorageSupportedAndAllowed) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SavePlayerData))]
        static class RecordNativeVaultTransfer
        {
            /// <summary>
            /// Before the game saves the editing player with unsaved vault changes, the transfer is
            /// prepared. Errors are reported and rethrown so they reach the caller of
            /// SavePlayerData.
            /// </summary>
            static void Prefix(PlayerProfile __instance, Player player)
            {
                if (instance && player && instance.vaultEditor == player &&
                    instance.dirty)
                {
                    try { instance.PrepareHostTransfer(__instance, player); }
                    catch (Exception error)
                    {
                        instance.ReportPendingVault(error);
                        throw;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
        static class CommitNativeVaultTransfer
        {
            /// <summary>
            /// Runs only after a successful save by the transfer's own profile, and not during
            /// recovery, which Flush replays itself.
            /// </summary>
            static void Postfix(PlayerProfile __instance, bool __result)
            {
                var transfer = instance ? instance.hostTransfer : null;
                if (!__result || transfer == null ||
                    instance.recoveringHostTransfer ||
                    __instance.GetPlayerID() != transfer.Actor ||
                    __instance.GetFilename() != transfer.Profile) return;
                try { instance.FinishHostTransfer(__instance, false); }
                catch (Exception error) { instance.ReportPendingVault(error); }
            }
        }

        [HarmonyPatch(typeof(Inventory), "TopFirst")]
        static class FillVaultFromTop
        {
            static bool Prefix(Inventory __instance, ref bool __result)
            {
                // Makes TopFirst report true for the displayed vault page only.
                if (!instance || __instance != instance.vault) return true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        static class SkipPhysicalContainer
        {
            /// <summary>
            /// The banker's container never runs Container.Awake; its inventory comes from the
            /// patches below.
            /// </summary>
            static bool Prefix(Container __instance) =>
                !IsQuartermaster(__instance);
        }

        [HarmonyPatch(typeof(Container), nameof(Container.GetInventory))]
        static class SupplyVirtualInventory
        {
            static bool Prefix(Container __instance, ref Inventory __result)
            {
                if (!IsQuartermaster(__instance)) return true;
                // Remote views return the client snapshot; the host gets the current page.
                __result = IsRemoteContainer(__instance)
                    ? SharedVaultLink.Snapshot : instance.vault;
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.IsOwner))]
        static class AllowLocalInventory
        {
            static bool Prefix(Container __instance, ref bool __result)
            {
                if (!IsQuartermaster(__instance)) return true;
                // Ownership is granted to the remote view or to the host's active banker, and to
                // no other banker container.
                __result = IsRemoteContainer(__instance) ||
                           instance && instance.active &&
                           instance.active.gameObject == __instance.gameObject;
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
        static class CloseBankView
        {
            /// <summary>
            /// Always skips the original for banker containers. Closing a remote view detaches the
            /// snapshot and restores the buttons; closing the host's bank detaches the page,
            /// flushes if the delay has passed, and clears active.
            /// </summary>
            static bool Prefix(Container __instance, bool inUse)
            {
                if (!IsQuartermaster(__instance)) return true;
                if (!inUse && IsRemoteContainer(__instance))
                {
                    ContainerInventory(__instance) = null;
                    SharedVaultLink.CloseRemoteBank();
                    QuartermasterSearch.Close(__instance);
                    InventoryGui gui = InventoryGui.instance;
                    if (gui)
                    {
                        gui.m_takeAllButton.interactable = instance.oldTakeAll;
                        gui.m_stackAllButton.interactable = instance.oldStackAll;
                    }
                    instance.remoteContainer = null;
                }
                if (!inUse && instance && instance.active &&
                    instance.active.gameObject == __instance.gameObject)
                {
                    ContainerInventory(__instance) = null;
                    QuartermasterSearch.Close(__instance);
                    if (Time.unscaledTime >= instance.nextSaveAttempt)
                        instance.Flush();
                    instance.active = null;
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        static class ReleaseBankWhenSwitchingContainers
        {
            /// <summary>
            /// Switching to another container releases a banker currently shown, so its close steps
            /// run.
            /// </summary>
            static void Prefix(Container container, Container ___m_currentContainer)
            {
                if (___m_currentContainer && ___m_currentContainer != container &&
                    IsQuartermaster(___m_currentContainer))
                {
                    ___m_currentContainer.SetInUse(false);
                }
            }
        }

        static bool IsQuartermaster(Container container)
        {
            // Unity's implicit bool makes this true only when the container's object carries a
            // live QuartermasterPiece.
            return container.GetComponent<QuartermasterPiece>();
        }

        /// <summary>
        /// Adds the container on first use, hidden in the hierarchy and not saved in the editor.
        /// </summary>
        static Container BankInventoryView(QuartermasterPiece piece)
        {
            var container = piece.GetComponent<Container>();
            if (container) return container;
            container = piece.gameObject.AddComponent<Container>();
            container.hideFlags = HideFlags.HideInHierarchy | HideFlags.DontSaveInEditor;
            return container;
        }

        [HarmonyPatch(typeof(Container), nameof(Container.StackAll))]
        static class StackIntoVirtualStorage
        {
            /// <summary>
            /// Remote views send a bulk request; the host stacks from the player's inventory into
            /// the current page unless a search filter is active. The original is always skipped.
            /// </summary>
            static bool Prefix(Container __instance)
            {
                if (!IsQuartermaster(__instance)) return true;
                if (IsRemoteContainer(__instance))
                {
                    SharedVaultLink.RunRemoteBulk(
                        InventoryGui.instance, __instance, false);
                }
                else if (instance && Player.m_localPlayer &&
                         !QuartermasterSearch.HasFilter(__instance))
                {
                    instance.vault.StackAll(Player.m_localPlayer.GetInventory(), true);
                }
                return false;
            }
        }
    }
}
