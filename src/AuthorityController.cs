/*
 * Decides, on a dedicated server, whether the server or a connected peer owns each tracked
 * networked object, and carries out ownership changes. Register (scene views) and
 * TrackInitialObject (unloaded persistent data) wrap objects in NativeNode entries keyed by ZDOID
 * and hand them to an AuthorityWorld grid, which picks a field owner per cell. Tick, run by Poll
 * on an OwnershipCadence, rebuilds the ready-peer list each round and advances the grid, which
 * calls NativeNode.Apply to make or defer each hand-off. Game hooks such as OwnerChanged,
 * Position, DataChanged and Persistent feed events in. Any caught exception goes to Fail, which
 * sets the failed flag and clears all state through Reset.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;
using System.Globalization;
using UnityEngine;

namespace TooManyLags; internal sealed class AuthorityController {
 /// <summary>
 /// kinds is the set of object categories this controller manages. delay is the full hand-off delay
 /// given to the grid, and ConfigureDelays can change it at run time.
 /// </summary>
 readonly Kinds kinds; float delay;
 /// <summary>
 /// Poll runs a Tick only when the cadence says one is due. Request asks for an earlier round.
 /// </summary>
 readonly OwnershipCadence cadence;
 /// <summary>
 /// fault receives exceptions that disable the controller through Fail. requestFault only reports
 /// router request errors, and any exception it throws is swallowed.
 /// </summary>
 readonly CompatibilityBridge compatibility; readonly Action<Exception> fault, requestFault;
 /// <summary>
 /// defaultCoverage keeps every covered peer in coarse region mode. It is true when tamed mobs
 /// default to grid ownership, or when static buildings are managed on the grid.
 /// </summary>
 readonly bool staticEnabled, staticGrid, defaultCoverage, defaultInteractives, defaultMobs, defaultSpawners, refillStations, keepOnExit;
 /// <summary>
 /// cellSize falls back to 8 whenever Cell.Subdivisions returns 0 for the requested size.
 /// subdivisions is cached for every Cell.Edge call.
 /// </summary>
 readonly float cellSize; readonly int subdivisions; readonly GridCoveragePattern pattern;
 /// <summary>
 /// These values are kept so that a world rebuilt in Context gets the current settings, not the
 /// ones given at construction.
 /// </summary>
 readonly bool directional; float innerDelay, outerDelay, forwardDelay, overlapCooldown;
 /// <summary>
 /// Holds one node per ZDOID. Every lookup also checks that node.Data is the same ZDO object, so a
 /// different ZDO under the same id is treated as unknown.
 /// </summary>
 readonly Dictionary<ZDOID, NativeNode> nodes=new Dictionary<ZDOID, NativeNode>();
 /// <summary>
 /// Maps a live view to its node without keeping the view alive. Reset replaces the table, and
 /// callers Remove a key before Add because ConditionalWeakTable.Add throws on a duplicate key.
 /// </summary>
 ConditionalWeakTable<ZNetView, NativeNode> views=new ConditionalWeakTable<ZNetView, NativeNode>();
 /// <summary>
 /// Nodes created from ZDO data that have no scene view yet (AwaitingInstance). PruneInitialObjects
 /// re-checks them whenever the set of peer zones changes.
 /// </summary>
 readonly HashSet<NativeNode> loadingObjects=new HashSet<NativeNode>();
 readonly HandoffSendPriority<ZDO> sendPriority=new HandoffSendPriority<ZDO>();
 /// <summary>
 /// sendTier caches the method-group delegate, so PrioritizeForced does not allocate a new delegate
 /// on each call.
 /// </summary>
 StaticBuildings statics; Func<ZDO,int> sendTier;
 /// <summary>
 /// Scratch list that lets PruneInitialObjects collect nodes before removing them, because Remove
 /// modifies loadingObjects, which cannot change while it is being iterated.
 /// </summary>
 readonly List<NativeNode> retiringInitialObjects=new List<NativeNode>();
 /// <summary>
 /// loadingCenters is the set of peer reference zones at the last prune. nextLoadingCenters is
 /// rebuilt on each call for comparison.
 /// </summary>
 readonly HashSet<Vector2s> loadingCenters=new HashSet<Vector2s>(), nextLoadingCenters=new HashSet<Vector2s>();
 /// <summary>
 /// Nodes whose automatic request was rejected, grouped by the cell they were waiting in. They are
 /// renewed when the grid reports that cell as renewed.
 /// </summary>
 readonly Dictionary<Cell, HashSet<NativeNode>> waitingFieldRequests=new Dictionary<Cell, HashSet<NativeNode>>();
 /// <summary>
 /// Predicate takes only the node, so renewalTime carries the current time into RenewFieldRequest.
 /// The delegate is cached to avoid allocating per renewal.
 /// </summary>
 Predicate<NativeNode> renewFieldRequest; float renewalTime;
 /// <summary>
 /// Compiled getter for ZNetScene's private instance dictionary, built once in the constructor.
 /// </summary>
 readonly Func<ZNetScene,Dictionary<ZDO,ZNetView>> instances;
 /// <summary>
 /// References to the current game singletons. Context rebuilds everything when any of them is a
 /// different object. server is this session's id.
 /// </summary>
 ObjectCatalog catalog; AuthorityWorld indexed; ZNet network; ZDOMan world; ZNetScene scene; long server;
 /// <summary>
 /// primed means the existing scene instances were registered. active is the last Tick's verdict.
 /// writing blocks OwnerChanged from reacting to this controller's own SetOwner. coarseEnabled
 /// switches on zone-level region gating.
 /// </summary>
 bool primed, active, failed, writing, coarseEnabled;
 internal readonly RequestRouter Router;
 internal NativeInventoryHandoff Inventory {get;private set;}
 internal ObberioOwnerHandoff Cooperative {get;private set;}
 /// <summary>
 /// Tick calls BeginNetworkBatch and EndNetworkBatch only when both are set, and EndNetworkBatch
 /// runs in a finally. FlushNetworkBatch becomes the grid's priority-lane-completed callback.
 /// </summary>
 internal static System.Action BeginNetworkBatch;
 internal static System.Action EndNetworkBatch;
 internal static System.Action FlushNetworkBatch;
 /// <summary>
 /// These predicates are set elsewhere. Apply treats a null LooseItemClient or TamedClient as no
 /// peer being able to take those objects. A null PhysicsClient skips that check, and a null
 /// MobServerReady never holds the server back.
 /// </summary>
 internal static Func<ZNetPeer,bool> LooseItemClient=null;
 internal static Func<ZNetPeer,bool> PhysicsClient=null;
 internal static Func<ZNetPeer,bool> TamedClient=null;
 internal static Func<Vector3,bool> MobServerReady=null;
 /// <summary>
 /// Sorting peers by uid gives the grid the same order every round, whatever order the network
 /// returns.
 /// </summary>
 static readonly Comparison<GridPeer> peerOrder=(a,b)=>a.Uid.CompareTo(b.Uid);
 /// <summary>
 /// peerIds drops a second entry with a uid already seen in this round.
 /// </summary>
 readonly List<GridPeer> peers=new List<GridPeer>(); readonly HashSet<long> peerIds=new HashSet<long>();
 /// <summary>
 /// Camera headings read during this round. Cleared at the start of each Tick, and DataChanged asks
 /// for an early round when a watched camera changes.
 /// </summary>
 readonly CameraWake cameras=new CameraWake();
 /// <summary>
 /// In coarse mode, tracks which zones are shared between peers. NeedsGrid and the peer filter in
 /// Tick consult it.
 /// </summary>
 readonly RegionContentionGate regions=new RegionContentionGate();
 readonly List<RegionPeer> regionPeers=new List<RegionPeer>();
 /// <summary>
 /// Parallel to peers in coarse mode, so characters[i] is the character of the peer first added at
 /// index i.
 /// </summary>
 readonly List<ZDO> characters=new List<ZDO>();
 /// <summary>
 /// Per-Tick cache of DefaultArea answers by zone.
 /// </summary>
 readonly Dictionary<Vector2s,bool> defaultAreas=new Dictionary<Vector2s,bool>();
 /// <summary>
 /// Per-Tick cache of AvailableOwner answers.
 /// </summary>
 readonly Dictionary<OwnerCell, bool> available=new Dictionary<OwnerCell,bool>();
 /// <summary>
 /// The key includes the peer's current reference zone, so a peer whose reference point moves
 /// within a Tick gets a fresh answer instead of a stale one.
 /// </summary>
 struct OwnerCell:IEquatable<OwnerCell> { internal long Owner;internal Cell Cell;internal Vector2s Center;
  public bool Equals(OwnerCell other)=>Owner==other.Owner&&Cell.Equals(other.Cell)&&Center.Equals(other.Center);
  public override bool Equals(object other)=>other is OwnerCell&&Equals((OwnerCell)other);
  /// <summary>
  /// XOR of the three field hashes. Equal keys always give equal hashes, which is all the
  /// dictionary needs.
  /// </summary>
  public override int GetHashCode()=>Owner.GetHashCode()^Cell.GetHashCode()^Center.GetHashCode(); }
 internal AuthorityController(Kinds kinds,float delay,CompatibilityBridge compatibility,Action<Exception> fault,bool staticEnabled,Action<Exception> requestFault,
  float checkIntervalSeconds,bool defaultInteractives,bool refillStations,float cellSize,GridCoveragePattern pattern,bool keepOnExit,
  bool directional=false,float innerDelay=0,float outerDelay=3,float forwardDelay=.2f,float overlapCooldown=0,bool defaultMobs=false,
  bool staticGrid=false) {
  // StaticBuildings is added to kinds whenever either static flag is set, so the catalog
  // classifies buildings even in non-grid static mode.
  this.kinds=kinds|(staticEnabled||staticGrid?Kinds.StaticBuildings:Kinds.None);this.delay=delay;cadence=new OwnershipCadence(checkIntervalSeconds,.05f); this.compatibility=compatibility;this.fault=fault;this.requestFault=requestFault;this.staticEnabled=staticEnabled;
  // defaultMobs takes effect only when tamed animals are a managed kind. defaultSpawners follows
  // the raw flag without that condition.
  this.defaultInteractives=defaultInteractives;this.refillStations=refillStations;this.defaultMobs=defaultMobs&&(kinds&Kinds.TamedAnimals)!=0;
  defaultSpawners=defaultMobs;this.staticGrid=staticGrid;defaultCoverage=this.defaultMobs||(staticEnabled&&staticGrid);
  // Cell.Subdivisions decides if a size is usable. For example, a size for which it returns 0
  // becomes 8, and subdivisions is then recomputed from 8.
  this.keepOnExit=keepOnExit;this.cellSize=Cell.Subdivisions(cellSize)!=0?cellSize:8;subdivisions=Cell.Subdivisions(this.cellSize);
  this.directional=directional;this.innerDelay=innerDelay;this.outerDelay=outerDelay;this.forwardDelay=forwardDelay;this.overlapCooldown=overlapCooldown;
  // Any pattern other than the two rounded ones becomes PlusNineteenSixtyFive, so the 4-metre
  // check below sees the pattern actually used.
  this.pattern=pattern==GridCoveragePattern.Rounded5x5||pattern==GridCoveragePattern.Rounded7x7?pattern:GridCoveragePattern.PlusNineteenSixtyFive;
  if(this.cellSize==4&&this.pattern==GridCoveragePattern.PlusNineteenSixtyFive)throw new ArgumentException("4-metre cells require Rounded5x5 or Rounded7x7.");
  // Finds the private instance field and rejects it unless its type is exactly
  // Dictionary<ZDO,ZNetView>. Construction then fails early instead of during a Tick.
  var instances=typeof(ZNetScene).GetField("m_instances",BindingFlags.Instance|BindingFlags.NonPublic);
  if(instances==null||instances.FieldType!=typeof(Dictionary<ZDO,ZNetView>))throw new NotSupportedException("Native instance registry changed.");
  // The last argument skips visibility checks, so the emitted ldarg/ldfld/ret reads the private
  // field directly on each call without reflection.
  var method=new DynamicMethod("BotanicInstances",instances.FieldType,new[]{typeof(ZNetScene)},typeof(AuthorityController).Module,true);
  var il=method.GetILGenerator();il.Emit(OpCodes.Ldarg_0);il.Emit(OpCodes.Ldfld,instances);il.Emit(OpCodes.Ret);
  this.instances=(Func<ZNetScene,Dictionary<ZDO,ZNetView>>)method.CreateDelegate(typeof(Func<ZNetScene,Dictionary<ZDO,ZNetView>>));
  // The router is created last and receives this fully initialised controller.
  Router=new RequestRouter(this); }
 /// <summary>
 /// Returns false off a dedicated multiplayer server or before the game singletons exist. When any
 /// singleton changes, Reset clears the old world first, and then the catalog, grid, handoffs and
 /// static manager are rebuilt for the new one.
 /// </summary>
 bool Context() {
  if(failed||!ZNet.instance||!ZNet.instance.IsDedicated()||ZNet.IsSinglePlayer||ZDOMan.instance==null||!ZNetScene.instance||!ZoneSystem.instance)return false;
  if(!ReferenceEquals(world,ZDOMan.instance)||!ReferenceEquals(network,ZNet.instance)||!ReferenceEquals(scene,ZNetScene.instance)) {
   Reset();world=ZDOMan.instance;network=ZNet.instance;scene=ZNetScene.instance;server=ZDOMan.GetSessionID();if(server==0)return false;
   // Coarse region gating needs 64 m zones with default interactives off. Tick re-evaluates this
   // each round.
   coarseEnabled=!defaultInteractives&&ZoneSystem.instance.m_zoneSize==64f;
   // The grid's 4 m flag is derived from cellSize, which the constructor paired with a rounded
   // pattern.
   catalog=new ObjectCatalog(kinds);indexed=new AuthorityWorld(server,delay,pattern,keepOnExit,directional,innerDelay,outerDelay,cellSize==4,forwardDelay,overlapCooldown);
   PhysicsObjects.Enabled=(kinds&Kinds.PhysicsObjects)!=0;
   statics=staticEnabled&&!staticGrid?new StaticBuildings(()=>active):null;Inventory=new NativeInventoryHandoff(server);
   // Cooperative rejections route back to CooperativeRejected, which makes the node wait for a
   // field request.
   Cooperative=new ObberioOwnerHandoff(compatibility.Assembly,server);Cooperative.Rejected=CooperativeRejected;}
  // Only true once a world has been indexed for the current singletons.
  return indexed!=null;}
 internal void Poll(float now){if(cadence.Due(now))Tick();}
 /// <summary>
 /// Reorders the leading inserted entries of a forced-send list by node priority. It only acts when
 /// at least two were inserted and the source manager is the indexed world. The grid's priority
 /// batch is cleared before and, through finally, after sorting.
 /// </summary>
 internal void PrioritizeForced(ZDOMan source,List<ZDO> items,int inserted) {
  if(!active||failed||indexed==null||inserted<2||!ReferenceEquals(world,source))return;
  if(sendTier==null)sendTier=SendPriorityOf;indexed.ClearPriorityBatch();
  try {sendPriority.Apply(items,inserted,sendTier);}finally {if(indexed!=null)indexed.ClearPriorityBatch();}}
 /// <summary>
 /// Unknown, removed or replaced ZDOs get -1. Known nodes get the grid's batch priority.
 /// </summary>
 int SendPriorityOf(ZDO data) {
  NativeNode node;
  return data==null||!nodes.TryGetValue(data.m_uid,out node)||node.Removed||!ReferenceEquals(node.Data,data)?-1:indexed.BatchPriority(node);}
 internal void ConfigureInterval(float interval){cadence.Configure(interval,.05f);}
 /// <summary>
 /// The new value is stored even before a world exists, so the next AuthorityWorld starts with it.
 /// </summary>
 internal void ConfigureOverlapCooldown(float seconds){overlapCooldown=seconds;if(indexed!=null)indexed.Grid.ConfigureOverlapCooldown(seconds);}
 internal void ConfigureDelays(float full,float inner,float forward,float outer){delay=full;innerDelay=inner;forwardDelay=forward;outerDelay=outer;
  if(indexed!=null)indexed.Grid.ConfigureDelays(full,inner,forward,outer);}
 /// <summary>
 /// The batch always ends in the outer finally, even after the inner catch has sent an exception to
 /// Fail.
 /// </summary>
 internal void Tick() {
  Action end=EndNetworkBatch;if(end!=null&&BeginNetworkBatch!=null)BeginNetworkBatch();else end=null;try{try{
  cameras.Clear();
  active=Context()&&compatibility.Enabled();
  // When inactive, the router is still flushed so queued requests do not stay pending.
  if(!active){Router.Flush();return;}
  // Reassigned each round, because a rebuilt AuthorityWorld starts without the callback.
  indexed.PriorityLaneCompleted=FlushNetworkBatch;
  var desiredCoarse=!defaultInteractives&&ZoneSystem.instance.m_zoneSize==64f;
  // When the zone size or setting changes, region state is cleared so stale shared zones are not
  // reused.
  if(coarseEnabled!=desiredCoarse){coarseEnabled=desiredCoarse;regions.Clear();}
  // Availability and area caches are valid only within one Tick. The first active Tick registers
  // every instance already in the scene, because none were reported through Register.
  available.Clear();defaultAreas.Clear();if(statics!=null)statics.Begin(network,scene,server,0,true);if(!primed){foreach(var pair in instances(scene))Register(pair.Key,pair.Value);primed=true;}
  peers.Clear();peerIds.Clear();regionPeers.Clear();characters.Clear();
  var native=network.GetPeers();
  // Fast path with at most one peer in coarse mode. The grid gets an empty peer list, so no cell
  // gains a candidate, and only the lone ready peer is reported to the region gate, with both
  // zones marked as unknown cells.
  if(coarseEnabled&&!defaultCoverage&&native.Count<=1){
   if(native.Count==1){var peer=native[0];if(peer!=null&&peer.IsReady()&&peer.m_uid!=0&&peer.m_uid!=server)regionPeers.Add(new RegionPeer(peer.m_uid,default(Cell),true,default(Cell),false));}
   regions.Update(regionPeers);indexed.Tick(peers,UnityEngine.Time.unscaledTime);Router.Flush();return;}
  foreach(var peer in native) {
   // Skips the server's own uid, unready peers, and repeated uids.
   if(peer==null||!peer.IsReady()||peer.m_uid==0||peer.m_uid==server||!peerIds.Add(peer.m_uid))continue;
   // A peer without a valid character gets a NaN position. Cell.At then fails for it, so the peer
   // is not covered this round.
   var character=peer.m_characterID.IsNone()?null:world.GetZDO(peer.m_characterID);Vector3 position=character!=null&&character.IsValid()?character.GetPosition():new Vector3(float.NaN,0,float.NaN);
   // A peer covers a cell only when its character's cell is valid and lies inside the active area
   // around its reference zone.
   bool active=Cell.At(position.x,position.z,cellSize,out Cell cell)&&ZNetScene.InActiveArea(position,ZoneSystem.GetZone(peer.GetRefPos()));
   // The heading is read here unless coarse gating without default coverage is in force. In that
   // mode it is read after the region filter, for retained peers only.
   if(active) {peers.Add(GridPeer.Covered(peer.m_uid,cell,(!coarseEnabled||defaultCoverage)&&directional?CameraHeading.Read(character,peer.m_uid,cameras):0));if(coarseEnabled)characters.Add(character);}
   if(coarseEnabled) {
    // The reference position and the character position are each reduced to a zone and passed to
    // the region gate as cells, with flags telling whether each one is known.
    Vector3 reference=peer.GetRefPos();bool referenced=Cell.At(reference.x,reference.z,cellSize,out Cell nativeCell);
    Vector2s nativeZone=referenced?ZoneSystem.GetZone(reference):default(Vector2s);
    Vector2s activeZone=active?ZoneSystem.GetZone(position):default(Vector2s);
    regionPeers.Add(new RegionPeer(peer.m_uid,new Cell(nativeZone.x,nativeZone.y),referenced,new Cell(activeZone.x,activeZone.y),active));
   }
  }
  if(coarseEnabled){
  regions.Update(regionPeers);int retained=0;
  // Compacts peers in place, keeping only those that share a region. retained never exceeds i, so
  // characters[i] still belongs to peers[i] when the heading is read.
  for(int i=0;!defaultCoverage&&i<peers.Count;i++){var peer=peers[i];if(regions.Shared(peer.Uid)){if(directional)peer.Coverage=CameraHeading.Read(characters[i],peer.Uid,cameras);peers[retained++]=peer;}}
  if(!defaultCoverage&&retained!=peers.Count)peers.RemoveRange(retained,peers.Count-retained);
  characters.Clear();}
  // Runs before the grid tick so objects that stopped qualifying are gone before owners are
  // chosen.
  PruneInitialObjects(native);
  peers.Sort(peerOrder);
  indexed.Tick(peers,UnityEngine.Time.unscaledTime);
  Router.Flush();
  } catch(Exception error){Fail(error);}}finally{if(end!=null)end();}
 }
 internal void Register(ZDO data,ZNetView view) {
  try {
   if(!Context())return;
   // Rejects views not bound to this exact ZDO, ZDOs with no id, and baked objects.
   if(data==null||!view||!view.IsValid()||!ReferenceEquals(view.GetZDO(),data)||data.m_uid.IsNone()||BakedObjects.IsBaked(data))return;
   if(nodes.TryGetValue(data.m_uid,out NativeNode existing)) {
    // The same ZDO and view are already registered, so nothing changes.
    if(ReferenceEquals(existing.Data,data)&&ReferenceEquals(existing.View,view))return;
    // A node created from data gains the view that appeared for it. This happens only if the view
    // is the kind's initial root, or a top-level loose item with no container. It then leaves the
    // loading set and is reported as received.
    if(ReferenceEquals(existing.Data,data)&&existing.AwaitingInstance&&(ObjectCatalog.InitialRoot(view.gameObject,existing.Kind)||(existing.Kind==Kinds.LooseItems&&view.transform.parent==null&&ObjectCatalog.Classify(view.gameObject)==Kinds.LooseItems&&!view.GetComponentInChildren<Container>(true)))){
     existing.Attach(view);loadingObjects.Remove(existing);views.Remove(view);views.Add(view,existing);indexed.Received(existing,UnityEngine.Time.unscaledTime);cadence.Request();return;}
    // Any other mismatch replaces the old node entirely.
    Remove(existing);
   }
   var kind=catalog.Instance(data.GetPrefab(),view);
   // Static buildings enter the grid only in grid mode. Tamed-animal prefabs register only while
   // the tamed flag is set.
   if(kind==Kinds.None||(kind==Kinds.StaticBuildings&&!staticGrid)||(kind==Kinds.TamedAnimals&&!data.GetBool(ZDOVars.s_tamed,false)))return;
   Tameable animal=kind==Kinds.TamedAnimals?view.GetComponent<Tameable>():null;
   Character character=kind==Kinds.TamedAnimals?view.GetComponent<Character>():null;
   if(kind==Kinds.TamedAnimals&&(ObjectCatalog.IsSummoned(animal)||FriendlyCreatures.IsFriendly(character)))return;
   Vector3 position=data.GetPosition();
   // Objects at non-finite positions or outside the grid are not tracked.
   if(!Finite(position)||!Cell.At(position.x,position.z,cellSize,out Cell cell))return;
   // The policy flag from NeedsPolicy tells the grid whether this node must be placed under field
   // ownership at once.
   NativeNode node=new NativeNode(this,data,view,kind,cell,animal,character);nodes.Add(node.Id,node);views.Remove(view);views.Add(view,node);indexed.Add(node,UnityEngine.Time.unscaledTime,NeedsPolicy(node));
  } catch(Exception error){Fail(error);}
 }
 internal void Unregister(ZNetView view) {
  // ReferenceEquals is used instead of Unity's overloaded null check, so a view already destroyed
  // on the engine side is still removed from the maps.
  if(ReferenceEquals(view,null))return;try{if(statics!=null)statics.Remove(view);if(views.TryGetValue(view,out NativeNode node))Remove(node);} catch(Exception error){Fail(error);}
 }
 /// <summary>
 /// Tells the text-edit, handoff and readiness listeners, then the grid and the router, so nothing
 /// keeps a reference to the node after this call.
 /// </summary>
 void Remove(NativeNode node) {
  if(node.TextHeld||node.TextOwner!=0) TextEditNodeRemoved?.Invoke(node.Id);
  ForgetFieldWait(node);Inventory.Forget(node.Data);Cooperative.Forget(node.Data);ReadinessRemoved?.Invoke(node.Data);indexed.Remove(node);
  nodes.Remove(node.Id);loadingObjects.Remove(node);
  if(!ReferenceEquals(node.View,null))views.Remove(node.View);
  Router.Remove(node);
 }
 void TrackInitialObject(ZDO data) {
  // Only claims data that is owned, valid, persistent, not newly created, the world's current ZDO
  // for that id, and not baked.
  if((!defaultInteractives&&!staticEnabled)||!active||InitialClient==null||data.GetOwner()==0||!data.IsValid()||!data.Persistent||data.Created||data.m_uid.IsNone()||!ReferenceEquals(world.GetZDO(data.m_uid),data)||BakedObjects.IsBaked(data))return;
  var kind=catalog.NativeDefaultKind(data.GetPrefab(),scene);
  // Excludes world markers, loose items with native inventories, physics prefabs that have a body,
  // disabled categories, and any object that already has a scene instance. Register handles that
  // last case.
  if(kind==Kinds.None||kind==Kinds.WorldMarkers||(kind==Kinds.LooseItems&&catalog.NativeInventoryDefault(data.GetPrefab(),scene))
   ||(kind==Kinds.PhysicsObjects&&PhysicsObjects.Body(scene.GetPrefab(data.GetPrefab())))
   ||(kind==Kinds.StaticBuildings?!staticEnabled||!staticGrid:!defaultInteractives)||scene.FindInstance(data))return;
  var position=data.GetPosition();
  // The object must also lie inside some ready peer's active area.
  if(!Finite(position)||!Cell.At(position.x,position.z,cellSize,out Cell cell)||!DefaultArea(position))return;
  // The node has no view, enters the loading set, is queued with policy forced on, and requests an
  // early Tick.
  var node=new NativeNode(this,data,null,kind,cell,null,null);nodes.Add(node.Id,node);loadingObjects.Add(node);indexed.Add(node,UnityEngine.Time.unscaledTime,true);cadence.Request();
 }
 /// <summary>
 /// When no objects are loading, the zone snapshot is dropped, so the next loading object triggers
 /// a full check.
 /// </summary>
 void PruneInitialObjects(List<ZNetPeer> nativePeers) {
  if(loadingObjects.Count==0){loadingCenters.Clear();return;}
  nextLoadingCenters.Clear();
  foreach(var peer in nativePeers)if(peer!=null&&peer.IsReady()&&Finite(peer.GetRefPos()))nextLoadingCenters.Add(ZoneSystem.GetZone(peer.GetRefPos()));
  // Work is skipped when peers sit in the same zones as last time. For example, {A,B} then {B,A}
  // match, but {A,B} then {A,C} re-checks every loading node.
  if(loadingCenters.Count!=0&&loadingCenters.SetEquals(nextLoadingCenters))return;retiringInitialObjects.Clear();
  loadingCenters.Clear();loadingCenters.UnionWith(nextLoadingCenters);
  // A node fails Identity once, for example, a scene instance exists or its data left every peer's
  // active area.
  foreach(var node in loadingObjects)if(!node.Identity())retiringInitialObjects.Add(node);
  foreach(var node in retiringInitialObjects)Remove(node);retiringInitialObjects.Clear();
 }
 /// <summary>
 /// Only nodes still waiting for an instance are removed here. Nodes with views leave through
 /// Unregister.
 /// </summary>
 internal void DataDestroyed(ZDO data) {
  if(indexed==null||data==null)return;try{TextEditDestroyed?.Invoke(data);if(nodes.TryGetValue(data.m_uid,out NativeNode node)&&ReferenceEquals(node.Data,data)&&node.AwaitingInstance)Remove(node);}catch(Exception error){Fail(error);}
 }
 internal void Position(ZDO data) {
  if(failed||indexed==null)return;
  try {
   if(!nodes.TryGetValue(data.m_uid,out NativeNode node)||!ReferenceEquals(node.Data,data))return;
   // A non-finite position stops tracking.
   var position=data.GetPosition();if(!Finite(position)){Remove(node);return;}
   // Inside the cached half-open cell bounds nothing changes, so most small moves cost four
   // comparisons.
   if(node.ContainsPosition(position))return;
   if(!Cell.At(position.x,position.z,cellSize,out Cell cell)){Remove(node);return;}
   // The node leaves any field wait for its old cell before the grid moves it to the new cell.
   ForgetFieldWait(node);node.CacheCellGeometry(cell);
   // Refill stations and objects in a protected transfer keep policy on while moving, even where
   // NeedsGrid is false.
   bool storageRecipient=(refillStations&&node.ServerStation)||ProtectedTransfer(data);
   indexed.Move(node,cell,UnityEngine.Time.unscaledTime,NeedsGrid(node)||storageRecipient);
  } catch(Exception error){Fail(error);}
 }
 internal void DataChanged(ZDO data) {
  if(failed||indexed==null)return;
  try {
   // A change to a watched camera asks for an early Tick so directional coverage catches up.
   if(active&&ReferenceEquals(world,ZDOMan.instance)&&cameras.Changed(data))cadence.Request();
   if(nodes.TryGetValue(data.m_uid,out NativeNode node)&&ReferenceEquals(node.Data,data)) {
    node.ObserveUse();
    // A tracked tamed animal is dropped as soon as it is untamed or becomes summoned or friendly.
    if(node.Kind==Kinds.TamedAnimals&&(!data.GetBool(ZDOVars.s_tamed,false)||node.Summoned))Remove(node);
    return;
   }
   // An unknown ZDO that becomes tamed is registered if the server has its instance.
   if((kinds&Kinds.TamedAnimals)!=0&&data.GetBool(ZDOVars.s_tamed,false)) {
    var view=scene.FindInstance(data);if(view)Register(data,view);
   }
  } catch(Exception error){Fail(error);}
 }
 internal void OwnerChanged(ZDO data,bool ownershipField=true) {
  // writing suppresses the event raised by this controller's own ownership write in Apply.
  if(failed||writing||indexed==null)return;
  try {
   if(!nodes.TryGetValue(data.m_uid,out NativeNode node)||!ReferenceEquals(node.Data,data)) {
    var nativeOwner=data.GetOwner();
    // Unknown data that just gained an owner may start tracking as an initial object.
    if(active&&ownershipField&&node==null&&nativeOwner!=0)TrackInitialObject(data);
    // A loose drop newly owned by a ready peer is force-sent to that peer, but only when the
    // server holds a valid ItemDrop view for the same ZDO.
    if(active&&ownershipField&&catalog.IsLooseDrop(data.GetPrefab())&&nativeOwner!=0&&nativeOwner!=server
     &&data.IsValid()&&ReferenceEquals(world.GetZDO(data.m_uid),data)
     &&network.GetPeer(nativeOwner) is ZNetPeer renderingPeer&&renderingPeer.IsReady()
     &&scene.FindInstance(data) is ZNetView renderingView&&renderingView.IsValid()&&ReferenceEquals(renderingView.GetZDO(),data)
     &&renderingView.GetComponent<ItemDrop>())
      world.ForceSendZDO(nativeOwner,data.m_uid);
    return;
   }
   if(node.TextHeld) TextEditOwnerObserved?.Invoke(data);
   // While either handoff is mid-transfer, that handoff owns the outcome.
   if(Inventory.Transitioning(data)||Cooperative.Transitioning(data))return;
   var owner=data.GetOwner();var revision=data.OwnerRevision;
   // A repeated event with the same owner and revision is ignored.
   if(node.ObservedOwner==owner&&node.Revision==revision)return;
   node.InventoryRetryUntil=0;
   node.ObservedOwner=owner;node.Revision=revision;
   // A finished handoff makes the new owner the managed owner, as long as that owner can hold the
   // cell and the node is still valid and controllable. Otherwise the grid re-evaluates the node.
   bool transfer=active&&(Inventory.Received(data)||Cooperative.Received(data));
   if(transfer) RequireRecipient(node);
   if(active&&transfer&&node.Identity()&&node.Controllable()&&AvailableOwner(owner,data.GetPosition())) {
    node.Managed=true;node.ManagedOwner=owner;if(owner!=server)world.ForceSendZDO(owner,data.m_uid);
    indexed.Received(node,UnityEngine.Time.unscaledTime);
   } else indexed.Changed(node,UnityEngine.Time.unscaledTime,NeedsPolicy(node));
  } catch(Exception error){Fail(error);}
 }
 /// <summary>
 /// Returns false for objects this controller holds authority over, and the ZDO's own Persistent
 /// value in every other case, including after an error.
 /// </summary>
 internal bool Persistent(ZDO data) {
  bool persistent=data.Persistent;
  try {
   if(!active||failed||!persistent||!ReferenceEquals(world,ZDOMan.instance)||BakedObjects.IsBaked(data))return persistent;
   bool known=nodes.TryGetValue(data.m_uid,out NativeNode node)&&ReferenceEquals(node.Data,data);
   // Known nodes return false while in use, in a protected transfer, or still held by their
   // managed owner where the grid or the refill rule applies.
   if(known&&(node.UseProtected()||ProtectedTransfer(data)
    ||(node.Managed&&node.ManagedOwner==data.GetOwner()&&(NeedsGrid(node)||(refillStations&&node.ServerStation))))
    &&node.Identity()&&node.Controllable()&&AvailableOwner(data.GetOwner(),data.GetPosition()))return false;
   // Server-owned objects that default to server ownership inside a peer's active area also return
   // false. An untracked one starts tracking here.
   if((defaultInteractives||defaultMobs||defaultSpawners||staticEnabled)&&data.GetOwner()==server
    &&(!known||(node.Identity()&&node.Controllable()))&&NativeServerDefault(data)&&DefaultArea(data.GetPosition())) {
    if(node==null)TrackInitialObject(data);return false; }
   if(statics!=null&&statics.Manage(data))return false;
   return persistent;
  } catch(Exception error){Fail(error);return persistent;}
 }
 internal bool TransferPending(ZDO data)=>(Inventory!=null&&Inventory.Pending(data))||(Cooperative!=null&&Cooperative.Pending(data));
 internal bool SendingInventory=>Inventory!=null&&Inventory.Sending;
 /// <summary>
 /// When Inventory.Response reports true, the node that owns the container backs off for the
 /// inventory retry delay and is dismissed from the grid.
 /// </summary>
 internal void InventoryResponse(Container container,long sender,bool granted){
  if(!active||Inventory==null)return;try{if(!Inventory.Response(container,sender,granted))return;
   var view=container.m_rootObjectOverride?container.m_rootObjectOverride:container.GetComponentInParent<ZNetView>(true);
   if(view&&views.TryGetValue(view,out var node)){node.RejectInventoryRequest();indexed.Dismiss(node);}}catch(Exception error){Fail(error);}}
 /// <summary>
 /// Idempotent. The cell is recorded in WaitingCell, because the node's Cell can change before the
 /// wait ends.
 /// </summary>
 void WaitForFieldRequest(NativeNode node){
  if(node.WaitingForRequest)return;
  node.WaitingForRequest=true;node.WaitingCell=node.Cell;
  if(!waitingFieldRequests.TryGetValue(node.Cell,out var nodes))waitingFieldRequests.Add(node.Cell,nodes=new HashSet<NativeNode>());
  nodes.Add(node);Inventory.Forget(node.Data);indexed.Changed(node,UnityEngine.Time.unscaledTime,false);
  // Hooks the grid's renewal callback only while some node is waiting, and ForgetFieldWait unhooks
  // it.
  indexed.Grid.Renewed=RenewFieldRequests;
 }
 void CooperativeRejected(ZDO data) {
  if(!active||data==null||!nodes.TryGetValue(data.m_uid,out NativeNode node)||!ReferenceEquals(node.Data,data))return;
  node.RejectAutomaticRequest();indexed.Dismiss(node);
 }
 /// <summary>
 /// Acts only if the ZDO still has the reported owner and revision, so late reports about an older
 /// ownership are ignored.
 /// </summary>
 internal void PickupBlocked(ZDO data,long source,uint revision) {
  if(data==null||data.GetOwner()!=source||data.OwnerRevision!=revision||!nodes.TryGetValue(data.m_uid,out NativeNode node)||!ReferenceEquals(node.Data,data)||node.Kind!=Kinds.LooseItems)return;
  Cooperative.Forget(data);node.RejectAutomaticRequest();indexed.Dismiss(node);
 }
 internal void PhysicsBlocked(ZDO data,long source,uint revision) {
  if(data==null||data.GetOwner()!=source||data.OwnerRevision!=revision||!nodes.TryGetValue(data.m_uid,out NativeNode node)||!ReferenceEquals(node.Data,data)||node.Kind!=Kinds.PhysicsObjects)return;
  Cooperative.Forget(data);node.RejectAutomaticRequest();indexed.Dismiss(node);
 }
 void ForgetFieldWait(NativeNode node){
  if(!node.WaitingForRequest)return;
  node.WaitingForRequest=false;
  // Uses WaitingCell, not the current Cell, so a node that moved is still found under its old key.
  if(waitingFieldRequests.TryGetValue(node.WaitingCell,out var nodes)){nodes.Remove(node);if(nodes.Count==0)waitingFieldRequests.Remove(node.WaitingCell);}
  if(waitingFieldRequests.Count==0&&indexed!=null)indexed.Grid.Renewed=null;
 }
 void RenewFieldRequests(Cell cell){
  if(!waitingFieldRequests.TryGetValue(cell,out var nodes))return;
  renewalTime=UnityEngine.Time.unscaledTime;
  if(renewFieldRequest==null)renewFieldRequest=RenewFieldRequest;
  // RemoveWhere drops each node that RenewFieldRequest accepts. Nodes still in their inventory
  // retry window stay and wait for a later renewal.
  nodes.RemoveWhere(renewFieldRequest);
  if(nodes.Count==0)waitingFieldRequests.Remove(cell);
  if(waitingFieldRequests.Count==0)indexed.Grid.Renewed=null;
 }
 bool RenewFieldRequest(NativeNode node){
  // Removed nodes always drop out of the wait set, even inside a retry window.
  if(!node.Removed&&renewalTime<node.InventoryRetryUntil)return false;
  node.InventoryRetryUntil=0;node.WaitingForRequest=false;
  if(!node.Removed){
   // A node that still needs policy gets a fresh request. Otherwise the grid only records the
   // change.
   if(NeedsPolicy(node))indexed.RenewRequest(node,renewalTime);else indexed.Changed(node,renewalTime,false);}
  return true;
 }
 /// <summary>
 /// The server can always own. A peer must be ready and the position must map to a cell.
 /// </summary>
 internal bool AvailableOwner(long owner,Vector3 position) {
  if(owner==server)return true;var peer=network.GetPeer(owner);
  if(peer==null||!peer.IsReady()||!Cell.At(position.x,position.z,cellSize,out Cell cell))return false;
  var key=new OwnerCell{Owner=owner,Cell=cell,Center=ZoneSystem.GetZone(peer.GetRefPos())};
  if(available.TryGetValue(key,out bool known))return known;
  // A peer can own a cell only when all four corners of the cell lie inside its active area.
  float left=(float)Cell.Edge(cell.X,subdivisions),right=(float)Cell.Edge(cell.X+1,subdivisions),bottom=(float)Cell.Edge(cell.Z,subdivisions),top=(float)Cell.Edge(cell.Z+1,subdivisions);
  known=ZNetScene.InActiveArea(new Vector3(left,0,bottom),key.Center)&&ZNetScene.InActiveArea(new Vector3(right,0,bottom),key.Center)
   &&ZNetScene.InActiveArea(new Vector3(left,0,top),key.Center)&&ZNetScene.InActiveArea(new Vector3(right,0,top),key.Center);
  // The result is cached until the next Tick clears available.
  available[key]=known;return known;
 }
 /// <summary>
 /// True when any ready peer's active area around its reference zone contains the position. The
 /// answer is cached for the whole zone until the next Tick.
 /// </summary>
 bool DefaultArea(Vector3 position) {
  if(!Finite(position))return false;
  var zone=ZoneSystem.GetZone(position);if(defaultAreas.TryGetValue(zone,out bool known))return known;
  known=false;
  foreach(var peer in network.GetPeers())if(peer!=null&&peer.IsReady()&&ZNetScene.InActiveArea(position,ZoneSystem.GetZone(peer.GetRefPos()))){known=true;break;}
  defaultAreas.Add(zone,known);return known;
 }
 /// <summary>
 /// Claims never-owned persistent data as it loads. A physics target comes first, then spawners and
 /// static-building stations, then tamed defaults once the server is ready for mobs. Everything
 /// must lie inside a peer's active area.
 /// </summary>
 internal void InitialMobLoad(ZDO data){
  if((!defaultInteractives&&!defaultMobs&&!defaultSpawners&&!staticEnabled&&!PhysicsEnabled)||!active||failed||data==null||!ReferenceEquals(world,ZDOMan.instance)||!ReferenceEquals(scene,ZNetScene.instance))return;
  try{Vector3 position;long physicsTarget;
   // An owner revision at ushort.MaxValue is never claimed.
   if(!data.IsValid()||!data.Persistent||data.GetOwner()!=0||data.OwnerRevision==ushort.MaxValue||BakedObjects.IsBaked(data)||!Finite(position=data.GetPosition()))return;
   if((physicsTarget=InitialPhysicsTarget(data))!=0){data.SetOwner(physicsTarget);return;}
   var spawner=defaultSpawners&&catalog.NativeSpawnerDefault(data.GetPrefab(),scene);
   var station=staticEnabled&&catalog.NativeDefaultKind(data.GetPrefab(),scene)==Kinds.StaticBuildings;
   if(!spawner&&!station&&catalog.NativeTamedDefault(data,scene)&&MobServerReady!=null&&!MobServerReady(position))return;
   // The DefaultArea test applies to every branch, not only to non-spawner, non-station objects.
   if(!spawner&&!station&&((!defaultInteractives&&!defaultMobs)||!catalog.NativeTamedDefault(data,scene))||!DefaultArea(position))return;
   // Non-spawners are claimed only when NativeOwnerTarget would choose the server.
   if(spawner||NativeOwnerTarget(data,server)==server)data.SetOwner(server);
  }catch(Exception error){Fail(error);}
 }
 /// <summary>
 /// Picks the owner for an initial ownership assignment. nativeOwner is returned unchanged whenever
 /// the object is out of scope, known and protected, or a tamed mob the server cannot take yet.
 /// </summary>
 internal long NativeOwnerTarget(ZDO data,long nativeOwner) {
  var physicsTarget=PhysicsEnabled&&active&&!failed&&nativeOwner!=0&&data!=null&&data.IsValid()
   &&data.Persistent&&data.GetOwner()==0&&data.OwnerRevision!=ushort.MaxValue&&!BakedObjects.IsBaked(data)
   &&ReferenceEquals(world,ZDOMan.instance)?InitialPhysicsTarget(data):0;
  if(physicsTarget!=0)return physicsTarget;
  if((!defaultInteractives&&!defaultMobs&&!defaultSpawners&&!staticEnabled)||!active||failed||nativeOwner==0||!ReferenceEquals(world,ZDOMan.instance)
   ||!data.IsValid()||!data.Persistent||BakedObjects.IsBaked(data)||data.OwnerRevision==ushort.MaxValue||!NativeServerDefault(data)
   ||!Finite(data.GetPosition())||!Cell.At(data.GetPosition().x,data.GetPosition().z,cellSize,out Cell cell))return nativeOwner;
  if(nodes.TryGetValue(data.m_uid,out NativeNode known)&&ReferenceEquals(known.Data,data)&&(!known.Identity()||!known.Controllable()||known.UseProtected()))return nativeOwner;
  // Spawners, refill stations, world defaults and non-grid static buildings always go to the
  // server.
  if(defaultSpawners&&catalog.NativeSpawnerDefault(data.GetPrefab(),scene))return server;
  if(data.GetOwner()!=0&&catalog.NativeTamedDefault(data,scene))return nativeOwner;
  if(catalog.NativeTamedDefault(data,scene)&&MobServerReady!=null&&!MobServerReady(data.GetPosition()))return nativeOwner;
  if(refillStations&&catalog.NativeRefillDefault(data.GetPrefab(),scene))return server;
  if(catalog.NativeWorldDefault(data.GetPrefab(),scene))return server;
  if(!staticGrid&&catalog.NativeDefaultKind(data.GetPrefab(),scene)==Kinds.StaticBuildings)return server;
  // When the cell has a candidate, the grid's current owner takes the object if it can hold the
  // cell. For example, candidate 5 and owner 7 gives 7, and with no current owner the server takes
  // it.
  long candidate=indexed.Grid.Candidate(cell);

  long current=indexed.Grid.Owner(cell);
  if(candidate!=0) {
   if(current==0||!AvailableOwner(current,data.GetPosition()))return server;
   // Incinerators go to a peer only when that peer passes the incinerator capability check.
   if(current!=server&&catalog.NativeIncineratorDefault(data.GetPrefab(),scene)
    &&(IncineratorProtection.Client==null||!IncineratorProtection.Client(network.GetPeer(current))))return server;
   return current;}
  return server;}
 /// <summary>
 /// Returns 0 when no physics override applies. A covered cell's owner wins if it is the server or
 /// passes the physics-client check, and otherwise the server wins when default interactives are
 /// on.
 /// </summary>
 long InitialPhysicsTarget(ZDO data){
  if(!PhysicsEnabled||catalog.NativeDefaultKind(data.GetPrefab(),scene)!=Kinds.PhysicsObjects
   ||!DefaultArea(data.GetPosition())||!Cell.At(data.GetPosition().x,data.GetPosition().z,
    cellSize,out Cell cell))return 0;
  long candidate=indexed.Grid.Candidate(cell),current=indexed.Grid.Owner(cell);
  if(candidate!=0&&current!=0&&AvailableOwner(current,data.GetPosition())
   &&(current==server||(PhysicsClient!=null&&PhysicsClient(network.GetPeer(current)))))return current;
  return defaultInteractives?server:0;}
 /// <summary>
 /// Returns the node only if the given method is an owner request for its kind and its identity
 /// still holds.
 /// </summary>
 internal NativeNode RequestNode(ZDOID id,int method) {
  if(!active||failed||!nodes.TryGetValue(id,out var node)||!ObjectCatalog.OwnerRequest(node.Kind,method)||!node.Identity())return null;
  return node;}
 internal bool IsActive=>active&&!failed;
 internal bool StaticGridEnabled=>staticGrid;
 internal bool PhysicsEnabled=>(kinds&Kinds.PhysicsObjects)!=0;
 /// <summary>
 /// Rank is the primary order and squared distance the secondary one.
 /// </summary>
 struct OwnerSample {internal ZDO Data;internal int Rank;internal float Distance;}
 /// <summary>
 /// Keeps at most eight samples, sorted by rank and then distance. A new sample that would land at
 /// index 8 is skipped, and a full list drops its last entry to make room.
 /// </summary>
 static void AddOwnerSample(List<OwnerSample> samples,ZDO data,int rank,Vector3 point) {
  float distance=(data.GetPosition()-point).sqrMagnitude;int at=0;
  while(at<samples.Count&&(samples[at].Rank<rank||(samples[at].Rank==rank&&samples[at].Distance<=distance)))at++;
  if(at>=8)return;
  if(samples.Count==8)samples.RemoveAt(7);
  samples.Insert(at,new OwnerSample{Data=data,Rank=rank,Distance=distance});
 }
 /// <summary>
 /// Builds a diagnostic report for the requesting peer. It covers settings, counts over that
 /// player's sector, and up to eight sample objects, truncated to 5600 characters.
 /// </summary>
 internal string OwnerStatus(long requester,string prefabFilter=null) {
  var text=new StringBuilder("SERVER owner status: active=").Append(IsActive)
   .Append("; defaultInteractives=").Append(defaultInteractives)
   .Append("; defaultMobs=").Append(defaultMobs)
   .Append("; defaultSpawners=").Append(defaultSpawners)
   .Append("; keepOnExit=").Append(keepOnExit)
   .Append("; permanentRefills=").Append(refillStations)
   .Append("; destinationProtocol=").Append(InitialClient!=null)
   .Append("; ").Append(compatibility.State());
  bool filtered=!string.IsNullOrWhiteSpace(prefabFilter);
  // Filters longer than 100 characters are refused before any lookup.
  if(filtered&&prefabFilter.Length>100)return text.Append("\nPrefab filter must be at most 100 characters.").ToString();
  if(!ReferenceEquals(world,ZDOMan.instance)||!network||!scene||indexed==null||catalog==null)return text.Append("\nNo initialized server world.").ToString();
  var peer=network.GetPeer(requester);
  if(peer==null||!peer.IsReady())return text.Append("\nRequesting player unavailable.").ToString();
  var character=peer.m_characterID.IsNone()?null:world.GetZDO(peer.m_characterID);
  // Uses the character position when valid, and otherwise the peer's reference position.
  Vector3 point=character!=null&&character.IsValid()?character.GetPosition():peer.GetRefPos();
  if(!Finite(point))return text.Append("\nPlayer position unavailable.").ToString();
  var center=ZoneSystem.GetZone(point);var sector=new List<ZDO>();world.FindSectorObjects(center,new SimulationDistance(0,0,false),sector,null);
  int eligible=0,serverOwned=0,playerOwned=0,unowned=0,unmanaged=0,liveOnly=0;
  var samples=new List<OwnerSample>(8);
  foreach(var data in sector) {
   if(data==null||!data.IsValid()||!data.Persistent)continue;
   bool baked=BakedObjects.IsBaked(data),named=false;
   if(filtered){var prefab=scene.GetPrefab(data.GetPrefab());named=prefab&&prefab.name.IndexOf(prefabFilter,StringComparison.OrdinalIgnoreCase)>=0;}
   // Baked objects appear only when the filter names them.
   if(baked&&!named)continue;
   bool nativeDefault=catalog.NativeDefault(data.GetPrefab(),scene);
   bool known=nodes.TryGetValue(data.m_uid,out var defaultNode)&&ReferenceEquals(defaultNode.Data,data);
   // An object counts as default when its prefab is a native default, or when it has a live node
   // that is neither a tamed animal nor a vehicle.
   var defaultObject=!baked&&(nativeDefault||(known&&defaultNode.Kind!=Kinds.TamedAnimals&&defaultNode.Kind!=Kinds.Vehicles));
   if(!defaultObject&&!named)continue;
   long currentOwner=data.GetOwner();
   if(defaultObject) {
   if(nativeDefault)eligible++;else liveOnly++;
   if(currentOwner==server)serverOwned++;else if(currentOwner==0)unowned++;else playerOwned++;
   if(!known)unmanaged++;}
   if((!filtered||named)&&Cell.At(data.GetPosition().x,data.GetPosition().z,cellSize,out Cell sampleCell)) {
    // Rank 0 is an object in a cell the requester owns but does not own itself. Rank 1 is one
    // where the requester is the candidate without ownership. Rank 2 is a non-default object, and
    // rank 3 is everything else.
    long candidate=indexed.Grid.Candidate(sampleCell),candidateOwner=indexed.Grid.Owner(sampleCell)
     ,rank=candidate!=0&&candidateOwner==requester&&currentOwner!=requester?0:candidate==requester&&currentOwner!=requester?1:!nativeDefault?2:3;
    AddOwnerSample(samples,data,(int)rank,point);
   }
  }
  text.Append("\nzone=(").Append(center.x).Append(',').Append(center.y).Append("); server=").Append(server)
   .Append("; player=").Append(requester).Append("; serverAreaReady=").Append(scene.IsAreaReady(point))
   .Append("; loadedNodes=").Append(nodes.Count-loadingObjects.Count).Append("; loadingObjects=").Append(loadingObjects.Count)
   .Append("\nsector ZDOs=").Append(sector.Count).Append("; initialEligible=").Append(eligible)
   .Append("; liveOnly=").Append(liveOnly).Append("; serverOwned=").Append(serverOwned)
   .Append("; playerOwned=").Append(playerOwned).Append("; unowned=").Append(unowned)
   .Append("; withoutNode=").Append(unmanaged).Append("; filteredSamples=").Append(filtered).Append("; samples=").Append(samples.Count);
  foreach(var sample in samples) {
   ZDO data=sample.Data;Vector3 position=data.GetPosition();Cell.At(position.x,position.z,cellSize,out Cell cell);
   var prefab=scene.GetPrefab(data.GetPrefab());var name=prefab?prefab.name:data.GetPrefab().ToString();
   if(name.Length>100)name=name.Substring(0,100);
   var owner=network.GetPeer(data.GetOwner());
   bool activePeer=owner!=null&&owner.IsReady()&&ZNetScene.InActiveArea(position,ZoneSystem.GetZone(owner.GetRefPos()));
   text.Append("\n").Append(name).Append(" @(").Append(position.x.ToString("0.0",CultureInfo.InvariantCulture))
    .Append(',').Append(position.z.ToString("0.0",CultureInfo.InvariantCulture)).Append("): owner=")
    .Append(data.GetOwner()).Append("; activePeer=").Append(activePeer)
    .Append("; initialEligible=").Append(catalog.NativeDefault(data.GetPrefab(),scene))
    .Append("; grid=").Append(indexed.Grid.Owner(cell)).Append("; candidate=").Append(indexed.Grid.Candidate(cell))
    .Append("; timer=").Append(indexed.Grid.Remaining(cell,UnityEngine.Time.unscaledTime).ToString("0.0",CultureInfo.InvariantCulture));
   if(nodes.TryGetValue(data.m_uid,out NativeNode node)&&ReferenceEquals(node.Data,data))text.Append(node.OwnerStatus());
   else {
    var serverInstance=scene.FindInstance(data);
    text.Append("; no server node; serverInstance=").Append(serverInstance&&serverInstance.IsValid()
     &&ReferenceEquals(serverInstance.GetZDO(),data)&&serverInstance.gameObject.activeInHierarchy);
   }
   Vector2s area=data.GetSector();
   text.Append("; type=").Append(data.Type).Append("; created=").Append(data.Created)
    .Append("; zoneLoaded=").Append(ZoneSystem.instance.IsZoneLoaded(area))
    .Append("; typeReady=").Append(ZoneSystem.instance.IsZoneReadyForType(area,data.Type));
   bool baked=BakedObjects.IsBaked(data);text.Append("; baked=").Append(baked);
  }
  // Truncates to 5600 characters and marks the cut.
  if(text.Length>5600) {text.Length=5600;text.Append("\n[truncated]");}
  return text.ToString();
 }
 internal static Action<ZDO> ReadinessRemoved {get;set;}
 internal static Func<ZDO,long> TextEditTarget=null;
 internal static Func<ZDO,bool> TextEditLocked=null;
 internal static Action<ZDO> TextEditOwnerObserved=null;
 internal static Action<ZDO> TextEditDestroyed=null;
 internal static Action<ZDOID> TextEditNodeRemoved=null;
 /// <summary>
 /// Prefabs the scene cannot resolve are reported as managed. Otherwise only managed sign and
 /// portal kinds count.
 /// </summary>
 internal bool ManagesText(ZDO data) {
  if(!IsActive||data==null)return false;var prefab=scene.GetPrefab(data.GetPrefab());
  if(!prefab)return true;var kind=ObjectCatalog.Classify(prefab);return(kind==Kinds.Signs||kind==Kinds.Portals)&&(kind&kinds)!=0;}
 internal bool PrepareTextEdit(ZDO data) {
  if(!IsActive||data==null||!data.IsValid())return false;
  // An unknown object is registered from its scene instance if one exists. Failing that, a sign or
  // portal in a peer's active area gets a node built from its data.
  if(!nodes.TryGetValue(data.m_uid,out NativeNode node)) {
   var view=scene.FindInstance(data);if(view)Register(data,view);
   if(!nodes.TryGetValue(data.m_uid,out node)) {
    Kinds kind=catalog.NativeDefaultKind(data.GetPrefab(),scene);
    Vector3 position=data.GetPosition();
    if((kind!=Kinds.Signs&&kind!=Kinds.Portals)||!data.Persistent||BakedObjects.IsBaked(data)
     ||!Cell.At(position.x,position.z,cellSize,out Cell cell)||!DefaultArea(position))return false;
    node=new NativeNode(this,data,null,kind,cell,null,null);
    nodes.Add(node.Id,node);loadingObjects.Add(node);indexed.Add(node,UnityEngine.Time.unscaledTime,true);
   }
  }
  if(!ReferenceEquals(node.Data,data)||(node.Kind!=Kinds.Signs&&node.Kind!=Kinds.Portals))return false;
  // The edit target becomes the node's desired owner through DesiredOwner, and any held text lock
  // is released.
  node.TextOwner=TextEditTarget==null?0:TextEditTarget(data);
  node.TextHeld=false;
  // An open edit outranks ordinary field claiming.
  ForgetFieldWait(node);indexed.RenewRequest(node,UnityEngine.Time.unscaledTime);
  cadence.Request();
  return true;
 }
 internal void EndTextEdit(ZDO data) {
  if(data!=null&&nodes.TryGetValue(data.m_uid,out NativeNode node)&&ReferenceEquals(node.Data,data)) {
   node.TextOwner=0;
   // Text stays held while the lock predicate reports the ZDO as locked. The node then waits for a
   // fresh field request.
   node.TextHeld=TextEditLocked!=null&&TextEditLocked(data);
   node.RejectAutomaticRequest();indexed.Dismiss(node);
  }
 }
 internal static Action ReadinessReset {get;set;}
 internal static Func<ZNetPeer,bool> InitialClient {get;set;}
 internal bool InitialObject(ZDO data)=>nodes.TryGetValue(data.m_uid,out NativeNode node)&&ReferenceEquals(node.Data,data)&&node.AwaitingInstance;
 internal Kinds InitialKind(ZDO data)=>nodes.TryGetValue(data.m_uid,out NativeNode node)&&ReferenceEquals(node.Data,data)&&node.AwaitingInstance?node.Kind:Kinds.None;
 /// <summary>
 /// Nodes awaiting an instance report their kind, except loose items. Nodes with an inventory
 /// report their kind even with a view.
 /// </summary>
 internal Kinds CommitKind(ZDO data)=>
  nodes.TryGetValue(data.m_uid,out NativeNode node)
  &&ReferenceEquals(node.Data,data)
  &&((node.AwaitingInstance&&node.Kind!=Kinds.LooseItems)||node.InventoryBacked)?node.Kind:Kinds.None;
 internal void Wake() {cadence.Request();}
 /// <summary>
 /// sleepRequired stays true for unknown objects and for bodies that do not return on exit.
 /// </summary>
 internal bool PhysicsTransfer(ZDO data,out bool sleepRequired) {
  sleepRequired=true;
  if(!nodes.TryGetValue(data.m_uid,out NativeNode node)||!ReferenceEquals(node.Data,data)||!node.PhysicsBody)return false;
  sleepRequired=!ReturnPhysicsOnExit(node);return true;}
 /// <summary>
 /// Exit return applies only to physics objects that were once covered, in a cell now without
 /// coverage, when exits are not kept and default interactives are on.
 /// </summary>
 bool ReturnPhysicsOnExit(NativeNode node) {
  return node.Kind==Kinds.PhysicsObjects&&node.HadCoverage&&!keepOnExit
   &&defaultInteractives
   &&!indexed.Grid.Covered(node.Cell);}
 internal void RequireRecipient(NativeNode node) {
  // Recipients are recorded only when the router's readiness hook exists, and never for the server
  // or an unowned object.
  if(RequestRouter.RecipientReady==null)return;
  var receiver=node.Data.GetOwner();
  if(receiver!=0&&receiver!=server)node.Recipient.Include(receiver,node.Data.OwnerRevision,node.Data.DataRevision);}
 internal void RecordRecipient(ZDO data,long recipient,uint revision,uint state) {
  if(!nodes.TryGetValue(data.m_uid,out NativeNode node)||!ReferenceEquals(node.Data,data)||node.Removed)return;
  // Reports older than the current owner revision or the recorded one are ignored.
  if(revision<data.OwnerRevision||revision<node.Recipient.Revision)return;
  node.Recipient.Include(recipient,revision,state);}
 internal bool TryRecipientState(ZDO data,long recipient,out uint state) {
  state=0;if(!nodes.TryGetValue(data.m_uid,out NativeNode node)||!ReferenceEquals(node.Data,data)||node.Removed
   ||!node.Recipient.Matches(recipient,data.OwnerRevision))return false;
  state=node.Recipient.State;return true;}
 /// <summary>
 /// Re-queues every node owned by the peer, or lying in a cell that peer owns, so capability checks
 /// in Apply run again.
 /// </summary>
 internal void CapabilityChanged(long uid) {
  if(indexed==null||!active)return;
  foreach(var node in nodes.Values)if(node.Data.GetOwner()==uid||indexed.Grid.Owner(node.Cell)==uid)
   indexed.Changed(node,UnityEngine.Time.unscaledTime,NeedsPolicy(node));
  cadence.Request();}
 /// <summary>
 /// Spawners first, then unclassified tamed defaults, then static buildings by staticEnabled and
 /// other kinds by defaultInteractives.
 /// </summary>
 bool NativeServerDefault(ZDO data) {
  if(defaultSpawners&&catalog.NativeSpawnerDefault(data.GetPrefab(),scene))
   return true;
  var kind=catalog.NativeDefaultKind(data.GetPrefab(),scene);
  if(kind==Kinds.None) return (defaultInteractives||defaultMobs)&&catalog.NativeTamedDefault(data,scene);
  return kind==Kinds.StaticBuildings?staticEnabled:defaultInteractives;
 }
 /// <summary>
 /// Grid ownership applies to open text edits, managed static buildings and tamed mobs, and outside
 /// coarse mode to everything. In coarse mode it also applies to nodes in a zone the region gate
 /// shares.
 /// </summary>
 bool NeedsGrid(NativeNode node) {
  return node.TextOwner!=0
   ||(staticEnabled&&node.Kind==Kinds.StaticBuildings)
   ||(defaultMobs&&node.Kind==Kinds.TamedAnimals)
   ||!coarseEnabled||regions.ContainsZone(node.NativeZone);
 }
 bool ProtectedTransfer(ZDO data) =>Inventory.Transitioning(data)||Cooperative.Transitioning(data)
  ||TransferPending(data)||Cooperative.Reserved(data);
 bool NeedsPolicy(NativeNode node) {
  return NeedsGrid(node)||(refillStations&&node.ServerStation)||ProtectedTransfer(node.Data);
 }
 internal RegionContentionGate RegionGate=>regions;
 internal int ScheduledAttempts=>indexed==null?0:indexed.Attempts;
 internal int FieldUpdates=>indexed==null?0:indexed.Grid.PlayerUpdates;
 internal bool DiagnosticsEnabled=>false;
 internal long Server=>server;
 internal void RequestFinished(NativeNode node) {if(indexed!=null&&!node.Removed)indexed.Received(node,UnityEngine.Time.unscaledTime);}
 internal void SceneDestroyed(ZNetScene destroyed) {if(ReferenceEquals(scene,destroyed))Reset();}
 internal void RouterFault(Exception error) {Fail(error);}
 internal void RequestFault(Exception error) {try{if(requestFault!=null)requestFault(error);}catch{}}
 /// <summary>
 /// Clears per-world state but leaves failed unchanged, so a controller that failed stays inactive.
 /// </summary>
 internal void Reset() {
  ReadinessReset?.Invoke();
  active=false;primed=false;coarseEnabled=false;if(Inventory!=null)Inventory.Clear();if(Cooperative!=null)Cooperative.Clear();Inventory=null;Cooperative=null;nodes.Clear();views=new ConditionalWeakTable<ZNetView, NativeNode>();loadingObjects.Clear();retiringInitialObjects.Clear();loadingCenters.Clear();nextLoadingCenters.Clear();
  waitingFieldRequests.Clear();if(indexed!=null)indexed.Grid.Renewed=null;available.Clear();defaultAreas.Clear();peers.Clear();peerIds.Clear();cameras.Clear();regionPeers.Clear();characters.Clear();regions.Clear();Router.Clear();indexed=null;catalog=null;statics=null;scene=null;network=null;world=null;
 }
 /// <summary>
 /// A throwing fault handler is swallowed, so Fail cannot raise from inside a hook.
 /// </summary>
 void Fail(Exception error) {failed=true;Reset();try{fault(error);}catch{}}
 /// <summary>
 /// Rejects NaN and infinity in any component.
 /// </summary>
 static bool Finite(Vector3 v)=>!float.IsNaN(v.x)&&!float.IsNaN(v.y)&&!float.IsNaN(v.z)&&!float.IsInfinity(v.x)&&!float.IsInfinity(v.y)&&!float.IsInfinity(v.z);
 /// <summary>
 /// Per-object state: the ZDO and its optional view, cached components, cell bounds, use leases,
 /// recipient requirement and text-edit ownership.
 /// </summary>
 internal sealed class NativeNode:AuthorityNode { internal long TextOwner;internal bool TextHeld;
  readonly AuthorityController owner;
  internal readonly ZDO Data;internal readonly ZDOID Id;
  internal ZNetView View;
  internal readonly Kinds Kind;
  internal bool WaitingForRequest;internal float InventoryRetryUntil;internal Cell WaitingCell;
  /// <summary>
  /// Component references cached by Attach so checks during Apply avoid repeated lookups.
  /// </summary>
  WearNTear wear;Character actor;Tameable tameable;bool ship,serverStation;bool multipleInventories,stationary;bool hasInventory;Vagon cart;Container container;Incinerator incinerator;
  internal long ObservedOwner;internal uint Revision;
  internal TooManyLags.GridHandoffs.RecipientRequirement Recipient;
  internal Cell NativeZone;
  double cellLeft,cellRight,cellBottom,cellTop;
  /// <summary>
  /// Short leases that protect an object after a refill or inventory RPC.
  /// </summary>
  float refillAt,refillUntil,inventoryAt,inventoryUntil;
  long refillOwner,inventoryOwner;uint refillRevision;
  /// <summary>
  /// True once the node's cell has had a grid candidate. It changes DesiredOwner and the exit
  /// rules.
  /// </summary>
  bool coveredBefore;
  internal Rigidbody PhysicsBody;
  internal bool AwaitingInstance=>ReferenceEquals(View,null);
  internal int Requests=>owner.Router.PendingRequests(this);
  internal bool HadCoverage=>coveredBefore;
  internal bool ServerStation=>serverStation;
  internal bool InventoryBacked=>hasInventory;
  internal string OwnerStatus() {
   float now=UnityEngine.Time.unscaledTime;
   return "; kind="+Kind
    +"; identity="+Identity()+"; controllable="+Controllable()+"; managed="+Managed
    +"; retainedExit="+(owner.keepOnExit&&coveredBefore&&owner.indexed.Grid.Candidate(Cell)==0)
    +"; inUse="+(Data.GetInt(ZDOVars.s_inUse,0)==1||(container&&container.IsInUse()))
    +"; refillLease="+(now<refillUntil)+"; openingLease="+(now<inventoryUntil)
    +"; requests="+Requests+"; awaitRequest="+WaitingForRequest
    +"; jobDelay="+Math.Max(0,NotBefore-now).ToString("0.0",CultureInfo.InvariantCulture)
    +"; stationary="+stationary+"; serverStation="+serverStation
    +"; awaitingInstance="+AwaitingInstance;
  }
  internal bool Summoned=>Kind==Kinds.TamedAnimals&&(ObjectCatalog.IsSummoned(tameable)||FriendlyCreatures.IsFriendly(actor));
  /// <summary>
  /// Needs the owner's grid and catalog to exist, because it reads coverage and catalog defaults
  /// straight away.
  /// </summary>
  internal NativeNode(AuthorityController owner,ZDO data,ZNetView view,Kinds kind,Cell cell,Tameable animal,Character character) {
   this.owner=owner;Data=data;Id=data.m_uid;View=view;Kind=kind;Cell=cell;
   TextOwner=AuthorityController.TextEditTarget==null?0:AuthorityController.TextEditTarget(data);
   TextHeld=AuthorityController.TextEditLocked!=null&&AuthorityController.TextEditLocked(data);
   CacheCellGeometry(cell);
   coveredBefore=owner.indexed.Grid.Candidate(cell)!=0;
   ObservedOwner=data.GetOwner();Revision=data.OwnerRevision;
   // Without a view, stationarity, station status and inventory are inferred from the prefab
   // catalog, and component caches stay empty until Attach.
   if(ReferenceEquals(view,null)) {
    stationary=kind!=Kinds.LooseItems;
    serverStation=owner.catalog.NativeRefillDefault(data.GetPrefab(),owner.scene);
    hasInventory=owner.catalog.NativeInventoryDefault(data.GetPrefab(),owner.scene);
    return;
   }
   if(kind==Kinds.TamedAnimals){actor=character;tameable=animal;}
   Attach(view);
  }
  internal void Attach(ZNetView view) {
   View=view;
   wear=view.GetComponent<WearNTear>();
   ship=Kind==Kinds.Vehicles&&view.GetComponent<Ship>();
   stationary=ObjectCatalog.Stationary(view.gameObject,Kind);
   if(Kind==Kinds.PhysicsObjects)PhysicsBody=PhysicsObjects.Body(view.gameObject);
   if(Kind==Kinds.Vehicles)cart=view.GetComponent<Vagon>();
   if(Kind==Kinds.Incinerators)incinerator=view.GetComponent<Incinerator>();
   // Counts only containers whose root is this view. A second one marks the node as having
   // multiple inventories, which makes it uncontrollable.
   foreach(var item in view.GetComponentsInChildren<Container>(true)) {
    var root=item.m_rootObjectOverride?item.m_rootObjectOverride:item.GetComponentInParent<ZNetView>(true);
    if(root==view){if(container)multipleInventories=true;else container=item;}
   }
   // Any smelter, cooking station, fireplace, fermenter, shield generator or turret in the
   // hierarchy makes this a server station for refill purposes.
   serverStation=view.GetComponentInChildren<Smelter>(true)||view.GetComponentInChildren<CookingStation>(true)
    ||view.GetComponentInChildren<Fireplace>(true)||view.GetComponentInChildren<Fermenter>(true)
    ||view.GetComponentInChildren<ShieldGenerator>(true)||view.GetComponentInChildren<Turret>(true);
   hasInventory=container;
  }
  internal void CacheCellGeometry(Cell cell) {
   NativeZone=Cell.Zone(cell,owner.cellSize);
   cellLeft=Cell.Edge(cell.X,owner.subdivisions);cellRight=Cell.Edge(cell.X+1,owner.subdivisions);
   cellBottom=Cell.Edge(cell.Z,owner.subdivisions);cellTop=Cell.Edge(cell.Z+1,owner.subdivisions);
  }
  /// <summary>
  /// Bounds are half-open, so a point on the right or top edge belongs to the next cell.
  /// </summary>
  internal bool ContainsPosition(Vector3 position)=>position.x>=cellLeft&&position.x<cellRight&&position.z>=cellBottom&&position.z<cellTop;
  internal override long CurrentOwner=>Data.GetOwner();
  /// <summary>
  /// Refill stations remember only server ownership. Other nodes remember the field owner, and both
  /// the managed and current owner must match it.
  /// </summary>
  internal override bool CanRemember(long fieldOwner)=>Managed&&ManagedOwner==((owner.refillStations&&serverStation)?owner.server:fieldOwner)&&Data.GetOwner()==((owner.refillStations&&serverStation)?owner.server:fieldOwner);
  internal void Refilled(int method) {
   // A refill RPC opens a one-second lease for the current owner and revision. Open, stack and
   // take-all RPCs open a five-second inventory lease.
   if(ObjectCatalog.RefillRequest(Kind,method)) {
    refillOwner=Data.GetOwner();refillRevision=Data.OwnerRevision;refillAt=UnityEngine.Time.unscaledTime;refillUntil=refillAt+1;}
   if(method==("RPC_RequestOpen").GetStableHashCode()||method==("RPC_RequestStack").GetStableHashCode()||method==("RPC_RequestTakeAll").GetStableHashCode()) {
    inventoryOwner=Data.GetOwner();inventoryAt=UnityEngine.Time.unscaledTime;inventoryUntil=inventoryAt+5;}
  }
  /// <summary>
  /// Protects objects that are text-held, being picked up, burning, inside a refill lease, open, or
  /// flagged in use. A data-only node owned by the server never counts as in use.
  /// </summary>
  internal bool UseProtected() {
   if(TextHeld) return true;
   if(Kind==Kinds.LooseItems&&View&&View.IsOwner()&&LooseItemGuard.Busy(View))return true;
   float now=UnityEngine.Time.unscaledTime;
   if(AwaitingInstance&&Data.GetOwner()==owner.server)return false;
   return (incinerator&&View.IsOwner()&&IncineratorProtection.Busy(incinerator)) || (refillOwner!=0&&now>=refillAt && now<refillUntil && Data.GetOwner()==refillOwner && Data.OwnerRevision==refillRevision)
    || (hasInventory && ((container&&container.IsInUse())||
      ((now>=inventoryAt&&now<inventoryUntil&&inventoryOwner!=0)||Data.GetInt(ZDOVars.s_inUse,0)!=0)));
  }
  /// <summary>
  /// Once the in-use flag appears, the opening lease has served its purpose and is cleared.
  /// </summary>
  internal void ObserveUse() {if(hasInventory&&Data.GetInt(ZDOVars.s_inUse,0)!=0){inventoryOwner=0;inventoryUntil=0;}}
  internal bool Identity() {
   if(Removed||!Data.IsValid()||Data.m_uid!=Id||!ReferenceEquals(owner.world.GetZDO(Id),Data)||BakedObjects.IsBaked(Data))return false;
   // A node without a view stays valid while it has no instance, is persistent and not newly
   // created, keeps its catalog kind, and lies in a peer's active area.
   if(AwaitingInstance)return !Data.Created&&!owner.scene.FindInstance(Data)&&Data.Persistent&&owner.catalog.NativeDefaultKind(Data.GetPrefab(),owner.scene)==Kind&&owner.DefaultArea(Data.GetPosition());
   return View&&View.IsValid()&&ReferenceEquals(View.GetZDO(),Data)&&View.gameObject.activeInHierarchy
    &&(!View.m_distant||Kind==Kinds.StaticBuildings||(Kind==Kinds.PhysicsObjects&&stationary))
    &&View.transform.parent==null;
  }
  internal bool Controllable() {
   // Without a view, data is controllable if it is persistent and either server-owned or has no
   // user.
   if(AwaitingInstance) return Data.Persistent&&(Data.GetOwner()==owner.server||Data.GetLong(ZDOVars.s_user,0)==0);
   if(Kind==Kinds.Incinerators && (!IncineratorProtection.Active||!IncineratorProtection.Supported||!incinerator||!container||incinerator.m_container!=container)) return false;
   if(multipleInventories||(container&&container.m_privacy!=Container.PrivacySetting.Public)) return false;
   // Non-animals need a persistent view, an enabled wear component unless they are loose items, no
   // user and no active cart. Ships also must not be owned externally.
   if(Kind!=Kinds.TamedAnimals) return View.m_persistent&&((Kind==Kinds.LooseItems)||!wear||wear.isActiveAndEnabled)&&(!ship||!owner.compatibility.ShipsOwnedExternally)&&Data.GetLong(ZDOVars.s_user,0)==0&&(!cart||!cart.InUse());
   // Animals must be live, tamed, unridden, unattached, not players and not summoned. Commandable
   // ones must not be following anyone.
   return !Summoned&&actor&&!(actor is Player)&&actor.isActiveAndEnabled
    &&Data.GetBool(ZDOVars.s_tamed,false)&&Data.GetLong(ZDOVars.s_user,0)==0&&!actor.IsDead()
    &&!actor.IsAttached()&&!actor.IsRiding()&&(!tameable||!tameable.HaveRider())
    &&(!tameable||!tameable.m_commandable||string.IsNullOrEmpty(Data.GetString(ZDOVars.s_follow,"")));
  }
  /// <summary>
  /// Returns 0 when the node should be left alone. For example, with field owner 0 and a server
  /// default, it returns the server.
  /// </summary>
  long DesiredOwner(long fieldOwner) {
   if(TextOwner!=0)return TextOwner;
   if(owner.refillStations&&serverStation)return owner.server;
   if(!owner.NeedsGrid(this))return 0;
   // Without a candidate, a previously covered cell keeps its owner when exits are kept,
   // and directional mode ignores the field owner for a cell that was never covered.
   if(owner.indexed.Grid.Candidate(Cell)==0) {
    if(owner.keepOnExit&&coveredBefore)return 0;
    if(owner.directional&&!coveredBefore)fieldOwner=0;
   }
   return fieldOwner==0&&HasServerDefault?owner.server:fieldOwner;
  }
  bool HasServerDefault=>Kind==Kinds.StaticBuildings?owner.staticEnabled
   :(owner.defaultInteractives||(owner.defaultMobs&&Kind==Kinds.TamedAnimals));
  internal void RejectAutomaticRequest() {Managed=false;owner.WaitForFieldRequest(this);}
  internal void RejectInventoryRequest() {InventoryRetryUntil=UnityEngine.Time.unscaledTime+1;RejectAutomaticRequest();}
  /// <summary>
  /// Drives one hand-off attempt. Dropped removes or abandons the node, Pending asks the grid to
  /// retry, and Done ends this attempt. Each capability gate that fails clears Managed and stops.
  /// </summary>
  internal override ApplyResult Apply(long target) {
   // Invalid or summoned nodes are removed at once.
   if(!Identity()||Summoned) { owner.Remove(this);return ApplyResult.Dropped; }
   if(TextHeld){RejectAutomaticRequest();return ApplyResult.Done;}
   // A waiting physics object that must return on exit leaves the wait so it can go back.
   if(WaitingForRequest&&owner.ReturnPhysicsOnExit(this))owner.ForgetFieldWait(this);
   if(WaitingForRequest)return ApplyResult.Done;
   // With no grid policy, any transfer in flight finishes first.
   if((!owner.refillStations||!serverStation)&&!owner.NeedsGrid(this)) {
    if(owner.Inventory.Transitioning(Data)||owner.Cooperative.Transitioning(Data)
     ||owner.TransferPending(Data))return ApplyResult.Pending;
    // Stop remembering a previous recipient or automatic target after coverage ends.
    owner.Inventory.Forget(Data);owner.Cooperative.Forget(Data);Managed=false;return ApplyResult.Done; }
   bool storageRecipient=owner.refillStations&&serverStation;
   // Record coverage that appeared since this node was created.
   if(!coveredBefore&&owner.indexed.Grid.Candidate(Cell)!=0)coveredBefore=true;
   if(!Controllable()) {
    Managed=false;
    // Live tamed animals and public single-inventory vehicles may become controllable again, so
    // they are retried instead of dropped.
    if(Kind==Kinds.TamedAnimals&&actor&&!actor.IsDead()&&Data.GetBool(ZDOVars.s_tamed,false))return ApplyResult.Pending;
    if(Kind==Kinds.Vehicles&&!multipleInventories&&!(ship&&owner.compatibility.ShipsOwnedExternally)
     &&(!container||container.m_privacy==Container.PrivacySetting.Public))return ApplyResult.Pending;
    return ApplyResult.Dropped;
   }
   if(!storageRecipient&&target==0&&HasServerDefault&&owner.indexed.Grid.Candidate(Cell)!=0&&TextOwner==0) {
    // Wait for the field timer before falling back to the server default.
    owner.indexed.WaitForFieldTimer(this,UnityEngine.Time.unscaledTime);
    return ApplyResult.Pending; }
   target=DesiredOwner(target);if(target==0)return ApplyResult.Done;
   // An object that has left its cell moves to the new cell before any
   // availability check against the former cell's target.
   var position=Data.GetPosition();
   // Leaving the grid or a non-finite position drops the node.
   if(!AuthorityController.Finite(position)||!Cell.At(position.x,position.z,owner.cellSize,out Cell cell))return ApplyResult.Dropped;
   if(!cell.Equals(Cell)) {
    CacheCellGeometry(cell);
    owner.indexed.Move(this,cell,UnityEngine.Time.unscaledTime,true);
    return ApplyResult.Pending; }
   // The target must be able to hold this cell now, or the attempt is retried.
   if(!owner.AvailableOwner(target,position))return ApplyResult.Pending;
   // When the cooperative predicate exists, neither the target peer nor the current peer owner may
   // fail it.
   if(ObberioOwnerHandoff.CooperativeClient!=null&&((target!=owner.server
    &&!ObberioOwnerHandoff.CooperativeClient(owner.network.GetPeer(target)))
    ||(Data.GetOwner()!=0&&Data.GetOwner()!=owner.server
     &&owner.AvailableOwner(Data.GetOwner(),position)
     &&!ObberioOwnerHandoff.CooperativeClient(owner.network.GetPeer(Data.GetOwner()))))) {
    Managed=false;return ApplyResult.Done;}
   long current=Data.GetOwner();uint revision=Data.OwnerRevision;
   if(Kind==Kinds.TamedAnimals&&current!=target
    &&((current!=0&&current!=owner.server&&owner.AvailableOwner(current,position)
     &&(TamedClient==null||!TamedClient(owner.network.GetPeer(current))))
    ||(target!=owner.server&&(TamedClient==null||!TamedClient(owner.network.GetPeer(target)))))) {
    Managed=false;return ApplyResult.Done;}
   // Tamed mobs move to the server only when it is ready at that position, and leave the server
   // only after the tamed-mob handoff reports ready.
   if(Kind==Kinds.TamedAnimals&&current!=target&&target==owner.server&&MobServerReady!=null
    &&!MobServerReady(position))return ApplyResult.Pending;
   if(Kind==Kinds.TamedAnimals&&current!=target&&current==owner.server&&!TamedMobHandoff.Ready(View))
    return ApplyResult.Pending;
   if(Kind==Kinds.PhysicsObjects&&PhysicsClient!=null
    &&((target!=owner.server&&!PhysicsClient(owner.network.GetPeer(target)))
    ||(current!=0&&current!=owner.server&&owner.AvailableOwner(current,position)
     &&!PhysicsClient(owner.network.GetPeer(current))))) {
    Managed=false;return ApplyResult.Done;}
   // Distant static objects with no owner outside every peer's active area are left alone.
   if((Kind==Kinds.StaticBuildings||(Kind==Kinds.PhysicsObjects&&stationary))
    &&View&&View.m_distant&&current==0&&!owner.DefaultArea(position)) {
    Managed=false;return ApplyResult.Done;}
   if(Kind==Kinds.LooseItems
    &&((current!=0&&current!=owner.server&&owner.AvailableOwner(current,position)
     &&(LooseItemClient==null||!LooseItemClient(owner.network.GetPeer(current))))
    ||(target!=owner.server&&(LooseItemClient==null||!LooseItemClient(owner.network.GetPeer(target)))))) {
    Managed=false;return ApplyResult.Done;}
   // Data-only nodes owned by an available peer need that peer to pass the initial-client check.
   if(AwaitingInstance&&current!=owner.server&&current!=0&&owner.AvailableOwner(current,position)
    &&(InitialClient==null||!InitialClient(owner.network.GetPeer(current)))) {
    Managed=false;return ApplyResult.Done;}
   if(Kind==Kinds.Incinerators&&(
    (target!=owner.server&&(IncineratorProtection.Client==null||!IncineratorProtection.Client(owner.network.GetPeer(target))))
    ||(current!=0&&current!=owner.server&&owner.AvailableOwner(current,position)
     &&(IncineratorProtection.Client==null||!IncineratorProtection.Client(owner.network.GetPeer(current)))))) {
    Managed=false;return ApplyResult.Done;}
   bool transferPending=owner.TransferPending(Data);
   if(WaitingForRequest)return ApplyResult.Done;
   // Already owned by the target, with no transfer pending, the node becomes managed. A received
   // inventory must first be acquired with result 2.
   if(current==target&&!transferPending) {
    if(!container||!owner.Inventory.Received(Data)||owner.Inventory.Acquire(Data,View,container)==2) {
     Managed=true;ManagedOwner=target;owner.Inventory.Forget(Data);owner.Cooperative.Forget(Data);return ApplyResult.Done;}
   }
   // Inside the retry window the node keeps waiting, and once the window has passed it is cleared.
   if(InventoryRetryUntil>0) {
    if(UnityEngine.Time.unscaledTime<InventoryRetryUntil) {RejectAutomaticRequest();return ApplyResult.Done;}
    InventoryRetryUntil=0;
   }
   // Leave a moving server-owned body in place until it sleeps.
   if(PhysicsBody&&current==owner.server&&!owner.ReturnPhysicsOnExit(this)
    &&!PhysicsObjects.Sleeping(View)){RejectAutomaticRequest();return ApplyResult.Done;}
   // Objects in use stay with an available current owner. Containers back off for the retry delay,
   // and others retry later.
   if(UseProtected()&&owner.AvailableOwner(current,position)) {
    if(Kind==Kinds.Incinerators||Kind==Kinds.LooseItems) {
     RejectAutomaticRequest();return ApplyResult.Done;}
    if(container&&!transferPending&&!owner.Inventory.Reserved(Data)
     &&!owner.Cooperative.Reserved(Data)) {
     // Ask again after the inventory retry delay.
     RejectInventoryRequest();return ApplyResult.Done;}
    return ApplyResult.Pending;}
   // A view whose kind changed, or a static-position object moved more than 0.05 from its data
   // position, is dropped.
   if(!AwaitingInstance&&Kind!=Kinds.TamedAnimals
    &&(ObjectCatalog.Classify(View.gameObject)!=Kind||(Kind!=Kinds.LooseItems
     &&wear&&wear.m_staticPosition&&(View.transform.position-position).sqrMagnitude>.0025f)))return ApplyResult.Dropped;
   // Steps above may have changed the ZDO, so ownership, revision, position and availability are
   // checked again before any transfer.
   if(!Identity()||!Controllable()||Data.GetOwner()!=current||Data.OwnerRevision!=revision||Data.GetPosition()!=position
    ||!owner.AvailableOwner(target,position))return ApplyResult.Pending;
   if(revision==ushort.MaxValue){Managed=false;return ApplyResult.Dropped;}
   bool externalInventory=container&&(owner.Cooperative.Pending(Data)||owner.Cooperative.Received(Data));
   // Local containers are acquired from a live owner first. Acquire results other than 2 retry,
   // and after success the current owner and revision are read again.
   if(container&&!externalInventory) {
    if(current!=0&&owner.AvailableOwner(current,position)) {
     int result=owner.Inventory.Acquire(Data,View,container);
     if(WaitingForRequest)return ApplyResult.Done;
     if(result!=2)return ApplyResult.Pending;current=Data.GetOwner();revision=Data.OwnerRevision;
    } else owner.Inventory.Forget(Data);
   } else if(current!=owner.server&&current!=0&&owner.AvailableOwner(current,position)) {
    // Peer-owned objects go through the cooperative handoff. Result 1 retries and result 2
    // finishes as managed under the new owner.
    int result=owner.Cooperative.Request(Data,target);
    if(WaitingForRequest)return ApplyResult.Done;
    if(result==1)return ApplyResult.Pending;
    if(result==2) {
     owner.RequireRecipient(this);
     Managed=true;ManagedOwner=Data.GetOwner();ObservedOwner=ManagedOwner;Revision=Data.OwnerRevision;
     owner.Cooperative.Forget(Data);
     if(ManagedOwner!=owner.server)owner.world.ForceSendZDO(ManagedOwner,Id);
     return ApplyResult.Done;}
    if(ObberioOwnerHandoff.IdentifiedSend!=null){Managed=false;return ApplyResult.Done;}
   }
   // Flush pending motion immediately before the hand-off.
   if(PhysicsBody&&current==owner.server)PhysicsObjects.FlushMotion(View);
   if(Kind==Kinds.TamedAnimals&&current==owner.server&&current!=target)TamedMobHandoff.Flush(View);
   // Final recheck. The grid's current desired owner must still be this target, and nothing may be
   // in use.
   if(!Identity()||!Controllable()||Data.GetOwner()!=current||Data.OwnerRevision!=revision||Data.GetPosition()!=position
    ||(UseProtected()&&owner.AvailableOwner(current,position))
    ||DesiredOwner(owner.indexed.Grid.Owner(Cell))!=target||!owner.AvailableOwner(target,Data.GetPosition()))
    return ApplyResult.Pending;
   if(Data.GetOwner()!=target) {
    // Nothing is written once the owner revision is at ushort.MaxValue.
    if(Data.OwnerRevision==ushort.MaxValue)return ApplyResult.Dropped;
    // writing stays set around the write so OwnerChanged ignores it, and finally clears it even if
    // the write throws.
    owner.writing=true;
    try {if(target!=owner.server)owner.world.ForceSendZDO(target,Id);
     if(Kind==Kinds.TamedAnimals&&TamedMobHandoff.FlightTransfer!=null)
      TamedMobHandoff.FlightTransfer(Data,target);
     else Data.SetOwner(target);owner.RequireRecipient(this);} finally {owner.writing=false;}
   }
   ObservedOwner=Data.GetOwner();Revision=Data.OwnerRevision;
   // Managed only when the write took effect. Otherwise the grid retries.
   Managed=ObservedOwner==target;ManagedOwner=ObservedOwner;
   if(Managed) {
    owner.Inventory.Forget(Data);owner.Cooperative.Forget(Data);if(target!=owner.server)owner.world.ForceSendZDO(target,Id);}
   if(!Managed)return ApplyResult.Pending;
   return ApplyResult.Done;
  } }
}
