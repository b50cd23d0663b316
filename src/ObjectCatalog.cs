/*
 * Sorts networked prefabs and their live instances into Kinds groups, and says which RPC hashes
 * count as owner requests for each group. Classify looks at each MonoBehaviour that belongs to a
 * root's ZNetView. It maps the component's type, or its nearest mapped base type, through the
 * groups table, then picks one kind from the combined flags using the priority list. Per-catalog
 * caches keyed by prefab hash hold classifications, packed default flags, spawner results and
 * tamed-animal templates, so each prefab is inspected once. Only kinds in the mask given to the
 * constructor count. The static request tables are built once during type initialization.
 */
using System; using System.Collections.Generic; using HarmonyLib; using UnityEngine;
namespace TooManyLags { internal sealed class ObjectCatalog {
 /// <summary>
 /// Maps a component type to its group. Several types share a group, and Classify also walks base
 /// types, so a subclass inherits its ancestor's group.
 /// </summary>
 static readonly Dictionary<Type,Kinds> groups=new Dictionary<Type,Kinds>{{typeof(Door),Kinds.Doors},{typeof(Chair),Kinds.Seats},{typeof(Barber),Kinds.Seats},{typeof(Bed),Kinds.Beds},{typeof(CraftingStation),Kinds.Workstations},{typeof(StationExtension),Kinds.Workstations},{typeof(Smelter),Kinds.Smelters},{typeof(CookingStation),Kinds.CookingStations},{typeof(Fireplace),Kinds.Fireplaces},{typeof(Beehive),Kinds.Beehives},{typeof(SapCollector),Kinds.SapCollectors},{typeof(PrivateArea),Kinds.Wards},{typeof(MapTable),Kinds.MapTables},{typeof(WispSpawner),Kinds.Wisplights},{typeof(Container),Kinds.Containers},{typeof(ItemStand),Kinds.ItemStands},{typeof(ArmorStand),Kinds.ItemStands},{typeof(Sign),Kinds.Signs},{typeof(TeleportWorld),Kinds.Portals},{typeof(Teleport),Kinds.WorldMarkers},{typeof(Vegvisir),Kinds.WorldMarkers},{typeof(Fermenter),Kinds.Fermenters},{typeof(Incinerator),Kinds.Incinerators},{typeof(Trap),Kinds.Defenses},{typeof(Turret),Kinds.Defenses},{typeof(ShieldGenerator),Kinds.ShieldGenerators},{typeof(Pickable),Kinds.Pickables},{typeof(PickableItem),Kinds.Pickables},{typeof(Feast),Kinds.Pickables},{typeof(OfferingBowl),Kinds.Offerings},{typeof(Vagon),Kinds.Vehicles},{typeof(ShipControlls),Kinds.Vehicles}};
 /// <summary>
 /// Lazily filled by Classify with the resolved group of each concrete type. Kinds.None is stored
 /// too, so the base-type walk runs at most once per type.
 /// </summary>
 static readonly Dictionary<Type,Kinds> types=new Dictionary<Type,Kinds>();
 /// <summary>
 /// Picks one kind when an object carries components of several groups, and earlier entries win.
 /// For example, a prefab with both an Incinerator and a Container resolves to Incinerators.
 /// </summary>
 static readonly Kinds[] priority={Kinds.Incinerators,Kinds.Vehicles,Kinds.Fermenters,Kinds.ItemStands,Kinds.Containers,Kinds.Defenses,Kinds.ShieldGenerators,Kinds.Smelters,Kinds.CookingStations,Kinds.Fireplaces,Kinds.Doors,Kinds.Seats,Kinds.Beds,Kinds.Workstations,Kinds.Beehives,Kinds.SapCollectors,Kinds.Wards,Kinds.MapTables,Kinds.Wisplights,Kinds.Signs,Kinds.Portals,Kinds.Pickables,Kinds.Offerings,Kinds.WorldMarkers};
 /// <summary>
 /// Stable hashes of the refill RPC names that RefillRequest compares against.
 /// </summary>
 static readonly int addOre=StringExtensionMethods.GetStableHashCode("RPC_AddOre"),addFuel=StringExtensionMethods.GetStableHashCode("RPC_AddFuel"),addItem=StringExtensionMethods.GetStableHashCode("RPC_AddItem"),addFuelAmount=StringExtensionMethods.GetStableHashCode("RPC_AddFuelAmount"),addAmmo=StringExtensionMethods.GetStableHashCode("RPC_AddAmmo");
 /// <summary>
 /// Hashes accepted by OwnerRequest for every kind except TamedAnimals.
 /// </summary>
 static readonly HashSet<int> common=Hashes("RPC_Damage","RPC_Repair","RPC_Remove","RPC_ClearCachedSupport","RPC_SetSnow");
 /// <summary>
 /// Declared before requests so that it already exists when BuildRequests calls Add during static
 /// initialization. Moved below requests, it would still be null at that point.
 /// </summary>
 static readonly HashSet<int> allRequests=new HashSet<int>();
 static readonly Dictionary<Kinds,HashSet<int>> requests=BuildRequests();
 /// <summary>
 /// Kinds mask fixed at construction; kinds outside it are treated as not handled.
 /// </summary>
 readonly Kinds enabled;
 /// <summary>
 /// Prefab hash to its kind after enabled-filtering, filled by Instance.
 /// </summary>
 readonly Dictionary<int,Kinds> prefabs=new Dictionary<int,Kinds>();
 /// <summary>
 /// Prefab hash to packed flags. Bit 0 means handled, bit 1 refill, bit 2 incinerator, bit 3 world
 /// marker and bit 4 a single public inventory, with the kind stored from bit 8 upward.
 /// </summary>
 readonly Dictionary<int,ulong> nativeDefaults=new Dictionary<int,ulong>();
 readonly Dictionary<int,bool> nativeSpawners=new Dictionary<int,bool>();
 /// <summary>
 /// Hashes of prefabs whose first instance seen by Instance carried an ItemDrop.
 /// </summary>
 readonly HashSet<int> looseDrops=new HashSet<int>();
 readonly Dictionary<int,AnimalTemplate> nativeAnimals=new Dictionary<int,AnimalTemplate>();
 sealed class AnimalTemplate { internal Character Actor; internal Tameable Animal; internal ZNetView View; }
 internal ObjectCatalog(Kinds enabled){this.enabled=enabled;}
 /// <summary>
 /// These accessors each test one bit of the cached NativeDefaultFlags result, and
 /// NativeDefaultKind shifts away the low byte to recover the Kinds value.
 /// </summary>
 internal bool NativeDefault(int hash,ZNetScene scene){return (NativeDefaultFlags(hash,scene)&1UL)!=0;}
 internal bool NativeRefillDefault(int hash,ZNetScene scene){return (NativeDefaultFlags(hash,scene)&2UL)!=0;}
 internal bool NativeIncineratorDefault(int hash,ZNetScene scene){return (NativeDefaultFlags(hash,scene)&4UL)!=0;}
 internal bool NativeWorldDefault(int hash,ZNetScene scene){return (NativeDefaultFlags(hash,scene)&8UL)!=0;}
 internal Kinds NativeDefaultKind(int hash,ZNetScene scene){return (Kinds)(NativeDefaultFlags(hash,scene)>>8);}
 internal bool NativeInventoryDefault(int hash,ZNetScene scene){return (NativeDefaultFlags(hash,scene)&16UL)!=0;}
 internal bool IsLooseDrop(int hash){return looseDrops.Contains(hash);}
 /// <summary>
 /// True when a prefab with a persistent, non-distant view and no Character, ItemDrop or Rigidbody
 /// owns a SpawnArea, or a CreatureSpawner on the view's own object. An owned Interactable or
 /// SpawnSystem forces false, even after a spawner was already seen. A missing prefab returns false
 /// without being cached.
 /// </summary>
 internal bool NativeSpawnerDefault(int hash,ZNetScene scene){
  bool result;if(nativeSpawners.TryGetValue(hash,out result))return result;
  GameObject prefab=scene.GetPrefab(hash);if(!prefab)return false;
  ZNetView view=prefab.GetComponent<ZNetView>();result=false;
  if(view&&view.m_persistent&&!view.m_distant&&!prefab.GetComponent<Character>()&&!prefab.GetComponent<ItemDrop>()&&!prefab.GetComponentInChildren<Rigidbody>(true))foreach(MonoBehaviour p in prefab.GetComponentsInChildren<MonoBehaviour>(true)){if(!p||p.GetComponentInParent<ZNetView>(true)!=view)continue;if(p is Interactable||p is SpawnSystem){result=false;break;}if(p is SpawnArea||(p is CreatureSpawner&&p.GetComponent<ZNetView>()==view))result=true;}
  nativeSpawners.Add(hash,result);return result;}
 internal bool NativeTamedDefault(ZDO data,ZNetScene scene){
  // Only tamed animals with no user, no follow target and positive health qualify. Health defaults
  // to 1 when unset, so a missing value passes.
  if((enabled&Kinds.TamedAnimals)==0||!data.GetBool(ZDOVars.s_tamed,false)||data.GetLong(ZDOVars.s_user,0L)!=0L||!string.IsNullOrEmpty(data.GetString(ZDOVars.s_follow,""))||data.GetFloat(ZDOVars.s_health,1f)<=0f)return false;
  int hash=data.GetPrefab();AnimalTemplate item;
  // Components are cached per prefab hash; a missing prefab returns false without caching.
  if(!nativeAnimals.TryGetValue(hash,out item)){GameObject prefab=scene.GetPrefab(hash);if(!prefab)return false;item=new AnimalTemplate{Actor=prefab.GetComponent<Character>(),Animal=prefab.GetComponent<Tameable>(),View=prefab.GetComponent<ZNetView>()};nativeAnimals.Add(hash,item);}
  // Rejects players, distant or non-persistent views, creatures FriendlyCreatures reports as
  // friendly, and summoned ones.
  return item.Actor&&!(item.Actor is Player)&&item.View&&item.View.m_persistent&&!item.View.m_distant&&!FriendlyCreatures.IsFriendly(item.Actor)&&!IsSummoned(item.Animal);}
 /// <summary>
 /// Computes the packed flags for a prefab once and caches them; a missing prefab yields 0
 /// uncached.
 /// </summary>
 ulong NativeDefaultFlags(int hash,ZNetScene scene){
  ulong result;if(nativeDefaults.TryGetValue(hash,out result))return result;
  GameObject prefab=scene.GetPrefab(hash);if(!prefab)return 0;
  Kinds kind=Classify(prefab);
  // Handled only when the kind is enabled and is not TamedAnimals or Vehicles. Loose items need a
  // non-distant view, while other kinds must be Stationary or be physics objects that
  // PhysicsObjects.Body accepts.
  bool value=kind!=Kinds.None&&(kind&enabled)!=0&&kind!=Kinds.TamedAnimals&&kind!=Kinds.Vehicles&&(kind==Kinds.LooseItems?!prefab.GetComponent<ZNetView>().m_distant:(Stationary(prefab,kind)||kind==Kinds.PhysicsObjects&&PhysicsObjects.Body(prefab)));
  // Incinerators additionally need the protection feature active and supported, and their
  // container must resolve to the prefab's own view.
  if(value&&kind==Kinds.Incinerators){Incinerator incinerator=prefab.GetComponent<Incinerator>();value=IncineratorProtection.Active&&IncineratorProtection.Supported&&incinerator&&incinerator.m_container&&((incinerator.m_container.m_rootObjectOverride!=null?incinerator.m_container.m_rootObjectOverride:incinerator.m_container.GetComponentInParent<ZNetView>(true))==prefab.GetComponent<ZNetView>());}
  bool inventory=false;
  // A second owned container, or any owned container that is not public, disqualifies the prefab;
  // exactly one owned container sets the inventory flag.
  if(value){int count=0;ZNetView view=prefab.GetComponent<ZNetView>();foreach(Container p in prefab.GetComponentsInChildren<Container>(true)){if((p.m_rootObjectOverride!=null?p.m_rootObjectOverride:p.GetComponentInParent<ZNetView>(true))==view){if(++count>1||p.m_privacy!=Container.PrivacySetting.Public){value=false;break;}}}inventory=count!=0;}
  result=value?1UL|((ulong)kind<<8):0;if(value&&kind==Kinds.Incinerators)result|=4UL;
  if(value&&kind==Kinds.WorldMarkers)result|=8UL;
  if(value)if(inventory)result|=16UL;
  // The refill bit goes to kinds that RefillRequest serves; Defenses get it only with a Turret,
  // matching RPC_AddAmmo.
  if(value&&(kind==Kinds.Smelters||kind==Kinds.CookingStations||kind==Kinds.Fireplaces||kind==Kinds.Fermenters||kind==Kinds.ShieldGenerators||kind==Kinds.Defenses&&prefab.GetComponentInChildren<Turret>(true)))result|=2UL;
  nativeDefaults.Add(hash,result);return result;}
 internal static bool InitialRoot(GameObject root,Kinds expected){Container inventory;return InitialRoot(root,expected,out inventory);}
 /// <summary>
 /// Applies the prefab checks to a live object that must be top-level and match expected exactly,
 /// also excluding WorldMarkers. The enabled mask is not consulted. Returns the single public owned
 /// container, if any, through inventory.
 /// </summary>
 internal static bool InitialRoot(GameObject root,Kinds expected,out Container inventory){
  inventory=null;
  if(expected==Kinds.None||expected==Kinds.TamedAnimals||expected==Kinds.Vehicles||expected==Kinds.WorldMarkers||root.transform.parent!=null||Classify(root)!=expected||!Stationary(root,expected))return false;
  ZNetView view=root.GetComponent<ZNetView>();int count=0;Container found=null;
  foreach(Container p in root.GetComponentsInChildren<Container>(true))if((p.m_rootObjectOverride!=null?p.m_rootObjectOverride:p.GetComponentInParent<ZNetView>(true))==view){if(++count>1||p.m_privacy!=Container.PrivacySetting.Public)return false;found=p;}
  inventory=found;return true;}
 /// <summary>
 /// Anything without a Rigidbody counts as stationary. The only body-carrying case accepted is a
 /// Door with no root Rigidbody or ZSyncTransform, a WearNTear marked m_staticPosition, and only
 /// kinematic, gravity-free bodies.
 /// </summary>
 internal static bool Stationary(GameObject root,Kinds kind){
  if(kind==Kinds.Vehicles||kind==Kinds.TamedAnimals||kind==Kinds.LooseItems)return false;
  if(!root.GetComponentInChildren<Rigidbody>(true))return true;
  if(kind!=Kinds.Doors||!root.GetComponent<Door>()||root.GetComponent<Rigidbody>()||root.GetComponentInChildren<ZSyncTransform>(true))return false;
  WearNTear support=root.GetComponent<WearNTear>();if(!support||!support.m_staticPosition)return false;
  foreach(Rigidbody body in root.GetComponentsInChildren<Rigidbody>(true))if(!body.isKinematic||body.useGravity)return false;
  return true;}
 /// <summary>
 /// A positive unsummon distance or owner-logout timeout marks the creature as summoned.
 /// </summary>
 internal static bool IsSummoned(Tameable animal){return animal&&(animal.m_unsummonDistance>0||animal.m_unsummonOnOwnerLogoutSeconds>0);}
 /// <summary>
 /// Invalid or non-persistent views return None before the cache is touched. The first instance of
 /// a hash is classified and the enabled-filtered result cached, with WorldMarkers dropped. Distant
 /// views keep their kind only for StaticBuildings, or physics objects that come from a fixed
 /// source.
 /// </summary>
 internal Kinds Instance(int hash,ZNetView view){
  if(!view||!view.IsValid()||!view.m_persistent)return Kinds.None;
  Kinds cached;if(prefabs.TryGetValue(hash,out cached))return !view.m_distant||cached==Kinds.StaticBuildings||cached==Kinds.PhysicsObjects&&PhysicsObjects.FixedSource(view.gameObject)?cached:Kinds.None;
  // Loose drops are recorded only on the first sighting of a hash, since later calls return from
  // the cache above.
  if(view.GetComponent<ItemDrop>())looseDrops.Add(hash);
  cached=Classify(view.gameObject);
  if((cached&enabled)==0||cached==Kinds.WorldMarkers)cached=Kinds.None;
  prefabs.Add(hash,cached);return !view.m_distant||cached==Kinds.StaticBuildings||cached==Kinds.PhysicsObjects&&PhysicsObjects.FixedSource(view.gameObject)?cached:Kinds.None;}
 internal static Kinds Classify(GameObject root){
  // Projectiles and views that are missing or not persistent give None, item drops give
  // LooseItems, and near non-player characters give TamedAnimals whether or not they are tamed.
  ZNetView view=root.GetComponent<ZNetView>();if(!view||!view.m_persistent)return Kinds.None;
  if(root.GetComponent<Projectile>())return Kinds.None;
  if(root.GetComponent<ItemDrop>())return Kinds.LooseItems;
  Character character=root.GetComponent<Character>();
  if(character)return !(character is Player)&&!view.m_distant?Kinds.TamedAnimals:Kinds.None;
  Kinds result=Kinds.None;bool interactable=false;MonoBehaviour[] behaviors=root.GetComponentsInChildren<MonoBehaviour>(true);
  // Skips behaviours that belong to a nested ZNetView, except a Container whose
  // m_rootObjectOverride points back to this view.
  foreach(MonoBehaviour behavior in behaviors){if(!behavior)continue;Container related=behavior as Container;ZNetView owner=related&&related.m_rootObjectOverride!=null?related.m_rootObjectOverride:behavior.GetComponentInParent<ZNetView>(true);if(owner!=view)continue;Type type=behavior.GetType();interactable|=behavior is Interactable;Kinds kind;if(!types.TryGetValue(type,out kind)){for(Type cursor=type;cursor!=null&&kind==Kinds.None;cursor=cursor.BaseType)groups.TryGetValue(cursor,out kind);types.Add(type,kind);}result|=kind;}
  // With nothing interactable, the object becomes a physics object if eligible, otherwise a static
  // building if StaticBuildings.Safe accepts its behaviours.
  if(!interactable){if(PhysicsObjects.Eligible(root))return Kinds.PhysicsObjects;if(!StaticBuildings.Safe(root,behaviors))return Kinds.None;return Kinds.StaticBuildings;}
  // A distant interactable survives only when WorldMarkers is its sole group.
  if(view.m_distant)return result==Kinds.WorldMarkers?Kinds.WorldMarkers:Kinds.None;
  foreach(Kinds candidate in priority)if((result&candidate)!=0)return candidate;
  return Kinds.OtherInteractables;}
 /// <summary>
 /// TamedAnimals skips the common set and relies on its own list, which still contains RPC_Damage.
 /// </summary>
 internal static bool OwnerRequest(Kinds kind,int hash){if(kind!=Kinds.TamedAnimals&&common.Contains(hash))return true;HashSet<int> found;return requests.TryGetValue(kind,out found)&&found.Contains(hash);}
 internal static bool AnyOwnerRequest(int hash){return allRequests.Contains(hash);}
 /// <summary>
 /// The subset of owner requests that add ore, fuel, items or ammo; any other kind never refills.
 /// </summary>
 internal static bool RefillRequest(Kinds kind,int hash){
  if(kind==Kinds.Smelters)return hash==addOre||hash==addFuel;
  if(kind==Kinds.CookingStations)return hash==addItem||hash==addFuel;
  if(kind==Kinds.Fireplaces)return hash==addFuel||hash==addFuelAmount;
  if(kind==Kinds.Fermenters)return hash==addItem;
  if(kind==Kinds.ShieldGenerators)return hash==addFuel;
  return kind==Kinds.Defenses&&hash==addAmmo;}
 /// <summary>
 /// Each kind gets exactly one Add call, because Dictionary.Add throws on a duplicate key.
 /// </summary>
 static Dictionary<Kinds,HashSet<int>> BuildRequests(){
  Dictionary<Kinds,HashSet<int>> groups=new Dictionary<Kinds,HashSet<int>>();
  Add(groups,Kinds.Doors,"UseDoor");Add(groups,Kinds.Beds,"SetOwner");Add(groups,Kinds.StaticBuildings,"Hit");Add(groups,Kinds.PhysicsObjects,"Hit");Add(groups,Kinds.Beehives,"RPC_Extract");Add(groups,Kinds.SapCollectors,"RPC_Extract");
  Add(groups,Kinds.Smelters,"RPC_AddOre","RPC_AddFuel","RPC_EmptyProcessed");
  Add(groups,Kinds.CookingStations,"RPC_AddItem","RPC_AddFuel","RPC_RemoveDoneItem");
  Add(groups,Kinds.Fireplaces,"RPC_AddFuel","RPC_AddFuelAmount","RPC_SetFuelAmount","RPC_ToggleOn");
  Add(groups,Kinds.Wards,"ToggleEnabled","TogglePermitted");Add(groups,Kinds.MapTables,"MapData");
  Add(groups,Kinds.Containers,"RPC_RequestOpen","RPC_RequestStack","RPC_RequestTakeAll","RPC_Discovered","discovered");
  Add(groups,Kinds.ItemStands,"RPC_RequestOwn","RPC_DropItem","RPC_DropItemByName","RPC_DestroyAttachment");Add(groups,Kinds.Portals,"RPC_SetTag","RPC_SetConnected");
  Add(groups,Kinds.Fermenters,"RPC_AddItem","RPC_Tap");
  Add(groups,Kinds.Incinerators,"RPC_RequestIncinerate","RPC_RequestOpen","RPC_RequestStack","RPC_RequestTakeAll");
  Add(groups,Kinds.Defenses,"RPC_RequestStateChange","RPC_AddAmmo","RPC_SetTarget");
  Add(groups,Kinds.ShieldGenerators,"RPC_AddFuel","RPC_SetFuel","RPC_Attack","RPC_HitNow");
  Add(groups,Kinds.Pickables,"RPC_Pick","Pick","RPC_RequestOwn","RPC_TryEat");Add(groups,Kinds.LooseItems,"RPC_RequestOwn");Add(groups,Kinds.Offerings,"RPC_SpawnBoss");
  Add(groups,Kinds.Vehicles,"RequestControl","ReleaseControl","Controls","RPC_RequestOwn","RPC_RequestOpen","RPC_RequestStack","RPC_RequestTakeAll");
  Add(groups,Kinds.TamedAnimals,"Command","SetName","AddSaddle","RequestControl","ReleaseControl","RemoveSaddle","Controls","RPC_Damage","RPC_Heal","RPC_Stagger","RPC_AddNoise","RPC_AddAdrenaline","RPC_SetTamed","Alert","OnNearProjectileHit","SetAggravated");
  return groups;}
 /// <summary>
 /// Common hashes are merged into allRequests on every call; the set ignores the repeats.
 /// </summary>
 static void Add(Dictionary<Kinds,HashSet<int>> groups,Kinds kind,params string[] names){HashSet<int> found=Hashes(names);groups.Add(kind,found);allRequests.UnionWith(found);allRequests.UnionWith(common);}
 static HashSet<int> Hashes(params string[] names){HashSet<int> result=new HashSet<int>();foreach(string name in names)result.Add(name.GetStableHashCode());return result;}
}}
