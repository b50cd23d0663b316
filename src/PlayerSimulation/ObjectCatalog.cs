/*
 * Sorts networked prefabs into Kinds by scanning their components, caching one result per prefab
 * hash after masking it with the enabled kinds, and noting which hashes are loose item drops and
 * which NativeOwnership.SafePrefab accepts. Static tables map each Kind to hashed RPC names
 * treated as owner requests, with a smaller set marked as refill requests. OwnershipCadence is a
 * separate interval timer whose next check can be forced.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TooManyLags.PlayerSimulation
{
    internal sealed class ObjectCatalog
    {
        /// <summary>
        /// Caches None results too, so each hash is classified at most once; changing the enabled
        /// set needs a new catalog.
        /// </summary>
        readonly Dictionary<int, Kinds> prefabs = new Dictionary<int, Kinds>();
        readonly HashSet<int> looseDrops = new HashSet<int>();
        readonly HashSet<int> nativeSafe = new HashSet<int>();
        readonly Kinds enabled;

        internal ObjectCatalog(Kinds enabled) { this.enabled = enabled; }
        /// <summary>
        /// Filled only by Instance, never by Prefab.
        /// </summary>
        internal bool IsLooseDrop(int hash) { return looseDrops.Contains(hash); }
        /// <summary>
        /// Calls Prefab first so the hash is classified and nativeSafe filled before the lookup.
        /// </summary>
        internal bool NativeTransferSafe(int hash) { Prefab(hash); return nativeSafe.Contains(hash); }

        /// <summary>
        /// Maps component types to kinds; several types can share one kind, such as Chair and
        /// Barber for Seats.
        /// </summary>
        static readonly Dictionary<System.Type, Kinds> groups = new Dictionary<System.Type, Kinds>
        {
            { typeof(Door), Kinds.Doors }, { typeof(Chair), Kinds.Seats }, { typeof(Barber), Kinds.Seats },
            { typeof(Bed), Kinds.Beds }, { typeof(CraftingStation), Kinds.Workstations },
            { typeof(StationExtension), Kinds.Workstations }, { typeof(Smelter), Kinds.Smelters },
            { typeof(CookingStation), Kinds.CookingStations }, { typeof(Fireplace), Kinds.Fireplaces },
            { typeof(Beehive), Kinds.Beehives }, { typeof(SapCollector), Kinds.SapCollectors },
            { typeof(PrivateArea), Kinds.Wards }, { typeof(MapTable), Kinds.MapTables },
            { typeof(WispSpawner), Kinds.Wisplights }, { typeof(Container), Kinds.Containers },
            { typeof(ItemStand), Kinds.ItemStands }, { typeof(ArmorStand), Kinds.ItemStands },
            { typeof(Sign), Kinds.Signs }, { typeof(TeleportWorld), Kinds.Portals }, { typeof(Teleport), Kinds.Portals },
            { typeof(Fermenter), Kinds.Fermenters }, { typeof(Incinerator), Kinds.Incinerators },
            { typeof(Trap), Kinds.Defenses }, { typeof(Turret), Kinds.Defenses },
            { typeof(ShieldGenerator), Kinds.ShieldGenerators }, { typeof(Pickable), Kinds.Pickables },
            { typeof(PickableItem), Kinds.Pickables }, { typeof(Feast), Kinds.Pickables }, { typeof(OfferingBowl), Kinds.Offerings },
            { typeof(Vagon), Kinds.Vehicles }, { typeof(ShipControlls), Kinds.Vehicles }
        };
        /// <summary>
        /// Caches each concrete type's kind, including 0, so the base-type walk runs once per type.
        /// </summary>
        static readonly Dictionary<System.Type, Kinds> types = new Dictionary<System.Type, Kinds>();

        /// <summary>
        /// A prefab with several kinds takes the first match in this order; one with Container and
        /// Fireplace becomes Containers.
        /// </summary>
        static readonly Kinds[] priority = {
            Kinds.Incinerators, Kinds.Vehicles, Kinds.Fermenters, Kinds.ItemStands, Kinds.Containers,
            Kinds.Defenses, Kinds.ShieldGenerators, Kinds.Smelters, Kinds.CookingStations, Kinds.Fireplaces,
            Kinds.Doors, Kinds.Seats, Kinds.Beds, Kinds.Workstations, Kinds.Beehives, Kinds.SapCollectors, Kinds.Wards,
            Kinds.MapTables, Kinds.Wisplights, Kinds.Signs, Kinds.Portals, Kinds.Pickables, Kinds.Offerings
        };

        internal static bool IsSummoned(Tameable animal)
        {
            // Counts as summoned if either unsummon setting is positive.
            return animal && (animal.m_unsummonDistance > 0f || animal.m_unsummonOnOwnerLogoutSeconds > 0f);
        }

        internal Kinds Instance(int hash, ZNetView view)
        {
            // Views that are invalid, non-persistent or distant are rejected before the cache, so
            // they are never cached.
            if (!view || !view.IsValid() || !view.m_persistent || view.m_distant) return Kinds.None;
            Kinds result;
            if (prefabs.TryGetValue(hash, out result)) return result;
            if (view.GetComponent<ItemDrop>()) looseDrops.Add(hash);
            result = Classify(view.gameObject);
            // A kind outside the enabled mask is cached as None; if Doors is not enabled, every
            // door prefab stays None.
            if ((result & enabled) == 0) result = Kinds.None;
            if (NativeOwnership.SafePrefab(view.gameObject, result)) nativeSafe.Add(hash);
            prefabs.Add(hash, result);
            return result;
        }

        internal Kinds Prefab(int hash)
        {
            Kinds result;
            if (prefabs.TryGetValue(hash, out result)) return result;
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(hash) : null;
            if (!prefab) return Kinds.None;
            result = Classify(prefab);
            if ((result & enabled) == 0) result = Kinds.None;
            if (NativeOwnership.SafePrefab(prefab, result)) nativeSafe.Add(hash);
            prefabs.Add(hash, result); return result;
        }

        /// <summary>
        /// Hashes of the refill RPC names, compared with incoming method hashes by RefillRequest
        /// and IsRefillMethod.
        /// </summary>
        static readonly int addOre = StringExtensionMethods.GetStableHashCode("RPC_AddOre");
        static readonly int addFuel = StringExtensionMethods.GetStableHashCode("RPC_AddFuel");
        static readonly int addItem = StringExtensionMethods.GetStableHashCode("RPC_AddItem");
        static readonly int addFuelAmount = StringExtensionMethods.GetStableHashCode("RPC_AddFuelAmount");
        static readonly int addAmmo = StringExtensionMethods.GetStableHashCode("RPC_AddAmmo");

        internal static Kinds Classify(GameObject root)
        {
            var view = root.GetComponent<ZNetView>();
            if (!view || !view.m_persistent || view.m_distant) return Kinds.None;
            // Item drops and characters are decided before any component scan; every non-player
            // character becomes TamedAnimals here.
            if (root.GetComponent<ItemDrop>()) return Kinds.LooseItems;
            var character = root.GetComponent<Character>();
            if (character) return character is Player ? Kinds.None : Kinds.TamedAnimals;
            var found = Kinds.None; bool interactable = false;
            foreach (var component in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!component) continue;
                var container = component as Container;
                // A component counts only if its nearest ZNetView is the root's, so nested
                // networked children are excluded; a container with a root override counts toward
                // that override's view.
                var owner = container && container.m_rootObjectOverride ? container.m_rootObjectOverride : component.GetComponentInParent<ZNetView>(true);
                if (owner != view) continue;
                var type = component.GetType(); interactable |= component is Interactable;
                Kinds kind;
                if (!types.TryGetValue(type, out kind))
                {
                    // Walks up base types until one is mapped; kind 0 means no match so far.
                    for (System.Type current = type; current != null && kind == 0; current = current.BaseType) groups.TryGetValue(current, out kind);
                    types.Add(type, kind);
                }
                found |= kind;
            }
            // Without at least one Interactable component the result is None, whatever kinds were
            // found.
            if (!interactable) return Kinds.None;
            foreach (var kind in priority) if ((found & kind) != 0) return kind;
            return Kinds.OtherInteractables;
        }

        /// <summary>
        /// Treated as owner requests for every kind except TamedAnimals, whose own list has
        /// RPC_Damage.
        /// </summary>
        static readonly HashSet<int> common = new HashSet<int>(Hashes("RPC_Damage", "RPC_Repair", "RPC_Remove",
            "RPC_ClearCachedSupport", "RPC_SetSnow"));
        static readonly Dictionary<Kinds, HashSet<int>> requests = BuildRequests();

        internal static bool OwnerRequest(Kinds kind, int hash)
        {
            // This check also applies to None and OtherInteractables, which have no per-kind list.
            if (kind != Kinds.TamedAnimals && common.Contains(hash)) return true;
            HashSet<int> names;
            return requests.TryGetValue(kind, out names) && names.Contains(hash);
        }

        /// <summary>
        /// Only kinds with consumable inputs have refill methods; a method name counts only for the
        /// kinds listed here.
        /// </summary>
        internal static bool RefillRequest(Kinds kind, int hash)
        {
            if (kind == Kinds.Smelters) return hash == addOre || hash == addFuel;
            if (kind == Kinds.CookingStations) return hash == addItem || hash == addFuel;
            if (kind == Kinds.Fireplaces) return hash == addFuel || hash == addFuelAmount;
            if (kind == Kinds.Fermenters) return hash == addItem;
            if (kind == Kinds.ShieldGenerators) return hash == addFuel;
            if (kind == Kinds.Defenses) return hash == addAmmo;
            return false;
        }

        internal static bool IsRefillMethod(int hash)
        {
            return hash == addOre || hash == addFuel || hash == addItem || hash == addFuelAmount || hash == addAmmo;
        }

        internal static bool PotentialOwnerRequest(int hash)
        {
            return ownerMethods.Contains(hash);
        }

        /// <summary>
        /// Static initializers run in source order, so common and requests are already built when
        /// this runs; moving it above them would break AllRequests.
        /// </summary>
        static readonly HashSet<int> ownerMethods = AllRequests();

        static HashSet<int> AllRequests()
        {
            var result = new HashSet<int>(common);
            foreach (var names in requests.Values) result.UnionWith(names);
            return result;
        }

        static Dictionary<Kinds, HashSet<int>> BuildRequests()
        {
            var result = new Dictionary<Kinds, HashSet<int>>();
            // Dictionary.Add means each kind may be added only once; a repeated kind throws during
            // type initialization.
            Add(result, Kinds.Doors, "UseDoor"); Add(result, Kinds.Beds, "SetOwner"); Add(result,
                Kinds.Beehives, "RPC_Extract"); Add(result, Kinds.SapCollectors, "RPC_Extract");
            Add(result, Kinds.Smelters, "RPC_AddOre", "RPC_AddFuel", "RPC_EmptyProcessed");
            Add(result, Kinds.CookingStations, "RPC_AddItem", "RPC_AddFuel", "RPC_RemoveDoneItem");
            Add(result, Kinds.Fireplaces, "RPC_AddFuel", "RPC_AddFuelAmount", "RPC_SetFuelAmount", "RPC_ToggleOn");
            Add(result, Kinds.Wards, "ToggleEnabled", "TogglePermitted"); Add(result, Kinds.MapTables, "MapData");
            Add(result, Kinds.Containers, "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll", "RPC_Discovered", "discovered");
            Add(result, Kinds.ItemStands, "RPC_RequestOwn", "RPC_DropItem", "RPC_DropItemByName", "RPC_DestroyAttachment");
            Add(result, Kinds.Portals, "RPC_SetTag", "RPC_SetConnected"); Add(result, Kinds.Fermenters, "RPC_AddItem", "RPC_Tap");
            Add(result, Kinds.Incinerators, "RPC_RequestIncinerate", "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll");
            Add(result, Kinds.Defenses, "RPC_RequestStateChange", "RPC_AddAmmo", "RPC_SetTarget");
            Add(result, Kinds.ShieldGenerators, "RPC_AddFuel", "RPC_SetFuel", "RPC_Attack", "RPC_HitNow");
            Add(result, Kinds.Pickables, "RPC_Pick", "Pick", "RPC_RequestOwn", "RPC_TryEat");
            Add(result, Kinds.LooseItems, "RPC_RequestOwn"); Add(result, Kinds.Offerings, "RPC_SpawnBoss");
            Add(result, Kinds.Vehicles, "RequestControl", "ReleaseControl", "Controls", "RPC_RequestOwn",
                "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll");
            Add(result, Kinds.TamedAnimals, "Command", "SetName", "AddSaddle", "RequestControl", "ReleaseControl",
                "RemoveSaddle", "Controls", "RPC_Damage", "RPC_Heal", "RPC_Stagger", "RPC_AddNoise", "RPC_AddAdrenaline",
                "RPC_SetTamed", "Alert", "OnNearProjectileHit", "SetAggravated");
            return result;
        }

        /// <summary>
        /// The parameter named groups hides the static groups table inside this method.
        /// </summary>
        static void Add(Dictionary<Kinds, HashSet<int>> groups, Kinds kind, params string[] names) { groups.Add(kind, Hashes(names)); }

        static HashSet<int> Hashes(params string[] names)
        {
            var result = new HashSet<int>();
            // GetStableHashCode keeps these hashes the same between processes, so they can match
            // method hashes seen at runtime.
            foreach (var name in names) result.Add(name.GetStableHashCode());
            return result;
        }
    }

    internal sealed class OwnershipCadence
    {
        float next, previous;
        bool started;
        internal float Interval { get; private set; }
        internal OwnershipCadence(float interval, float minimum = .05f) { Configure(interval, minimum); }

        internal void Configure(float interval, float minimum = .05f)
        {
            // The interval is clamped to minimum–5 seconds, with NaN or infinity becoming 0.05; 10
            // becomes 5 and 0.01 becomes 0.05 at the default minimum.
            Interval = float.IsNaN(interval) || float.IsInfinity(interval) ? .05f :
                System.Math.Max(minimum, System.Math.Min(5f, interval));
            // Clearing started makes the next Due call return true.
            started = false;
        }

        /// <summary>
        /// Makes the next Due call with a finite time return true.
        /// </summary>
        internal void Request() { next = float.NegativeInfinity; }

        internal bool Due(float now)
        {
            if (float.IsNaN(now) || float.IsInfinity(now)) return false;
            // True on the first call, when time goes backwards, or once next is reached; with
            // interval 0.5, Due(1) is true, Due(1.2) false, Due(1.5) true.
            bool result = !started || now < previous || now >= next;
            previous = now;
            if (result) { started = true; next = now + Interval; }
            return result;
        }
    }

}
