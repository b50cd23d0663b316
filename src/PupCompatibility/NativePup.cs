/*
 * Wraps another mod's running component through reflection. The constructor turns its private
 * fields and methods into delegates and emitted dynamic methods. It also reads the original IL of
 * several of its methods to decide which behaviours the component already has. The wrapper answers
 * three questions: whether the multiplayer session is ready, whether a point touches cells the
 * component tracks, and whether collision there is prepared. It can also force one step of the
 * component's nested guard. Two Harmony patch classes read the shared Plugin.Native instance to
 * change the component's readiness and cell-retention methods. Construction throws when an
 * expected member or IL shape is absent.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags.PupCompatibility;

sealed class NativePup
{
  /// <summary>
  /// The wrapped instance. Every field-reading delegate is either called with it or bound to it, so
  /// it must be assigned before Contains and Count run in the constructor.
  /// </summary>
  readonly MonoBehaviour pup;
  readonly Func<object,bool> manifest;
  readonly Func<object,bool> rejected;
  readonly Func<object,ZNet> loaded;
  readonly Func<Vector2Int,bool> records;
  readonly Func<Vector2Int,bool> remote;
  readonly Func<Vector2Int,bool> restores;
  readonly Func<Vector3,float,bool> exact;
  readonly Func<Vector3,float,bool> transition;
  /// <summary>
  /// Built from the same instance; its Ready call is the last check in ReadyPointCore.
  /// </summary>
  readonly CellReadiness readiness;
  readonly Func<GameObject,Component> attach;
  readonly Func<Component,bool> step;
  readonly Action<Component,int> invalidate;
  readonly Func<object,int> coverage;
  readonly Func<object,int> zones;
  readonly Func<int> recordCount;
  readonly Func<int> remoteCount;
  readonly Func<int> restoreCount;
  readonly Func<int> transitionCount;
  readonly Func<object,HashSet<Vector2Int>> activeBodies;
  internal readonly Type GuardType;
  internal readonly MethodInfo ReadyMethod;
  internal readonly MethodInfo MobMethod;
  internal readonly MethodInfo PreserveMethod;
  internal readonly MethodInfo RepairMethod;
  internal readonly MethodInfo RetainMethod;
  internal readonly bool NativeDedicatedReadiness;
  internal readonly bool NativeBodyRetention;
  /// <summary>
  /// Thread-static, so each thread keeps its own flag. While it is true, NativeWaitPatch makes the
  /// readiness method return false without running it.
  /// </summary>
  [ThreadStatic] internal static bool ForceWait;

  internal NativePup(MonoBehaviour instance)
  {
    pup=instance;
    var type=instance.GetType();
    manifest=FieldReader.Create<object,bool>(Field(type,"multiplayerManifestReceived"));
    rejected=FieldReader.Create<object,bool>(Field(type,"multiplayerRejected"));
    loaded=FieldReader.Create<object,ZNet>(Field(type,"loadedZNet"));
    coverage=FieldReader.Create<object,int>(Field(type,"collisionCoverageRevision"));
    zones=FieldReader.Create<object,int>(Field(type,"zoneGuardRevision"));
    // These three fields must have a type with ContainsKey(Vector2Int); otherwise Contains throws
    // and construction fails.
    records=Contains(type,"records"); remote=Contains(type,"multiplayerRemoteCells");
    restores=Contains(type,"restoreSupportCells");
    recordCount=Count(type,"records"); remoteCount=Count(type,"multiplayerRemoteCells");
    restoreCount=Count(type,"restoreSupportCells"); transitionCount=Count(type,"zoneTransitions");
    exact=Bind<Func<Vector3,float,bool>>(type,"PrepareExactCollision",instance);
    transition=Bind<Func<Vector3,float,bool>>(type,"IsZoneTransitionNear",instance);
    readiness=CellReadiness.Create(instance);
    attach=Bind<Func<GameObject,Component>>(type,"AttachZoneBodyGuard",instance);
    ReadyMethod=Method(type,"IsZoneReplacementReady");
    MobMethod=Method(type,"PrepareMobCollision");
    PreserveMethod=Method(type,"PreserveDependentSupport");
    RepairMethod=Method(type,"RepairDependentSupport");
    GuardType=type.GetNestedType("ZoneBodyGuard",BindingFlags.NonPublic|BindingFlags.Public);
    // Open and the emitted invalidator both cast to this type, so a missing type or one that is
    // not a Component stops construction here.
    if(GuardType==null||!typeof(Component).IsAssignableFrom(GuardType)) throw new MissingMemberException("PUP.ZoneBodyGuard");
    step=Open<Func<Component,bool>>(Method(GuardType,"Step"));
    activeBodies=FieldReader.Create<object,HashSet<Vector2Int>>(
      Field(type,"activeBodyCollisionCells"));
    RetainMethod=Method(type,"ShouldRetainActorCollisionCell");
    var bodySet=Field(type,"activeBodyCollisionCells");
    // True only when the retain method loads the body-cell set and also returns true after a
    // Contains hit. When false, NativeRetentionPatch is applied to add that check.
    NativeBodyRetention=ReadsField(RetainMethod,bodySet)
      &&RetainsBody(RetainMethod,bodySet);
    var dedicatedMethod=type.GetMethod("HasPreparedDedicatedCollision",
      BindingFlags.Instance|BindingFlags.NonPublic,null,
      new[]{typeof(Vector2Int),typeof(Vector3),typeof(float)},null);
    // Needs a bool method taking (Vector2Int, Vector3, float) that the readiness method actually
    // calls.
    NativeDedicatedReadiness=dedicatedMethod!=null
      &&dedicatedMethod.ReturnType==typeof(bool)
      &&Calls(ReadyMethod,dedicatedMethod);
    // Without native dedicated readiness, the readiness method must match the older IsDedicated
    // branch shape, or the wrapper refuses to start.
    if(!NativeDedicatedReadiness&&!LegacyDedicatedSkip(ReadyMethod))
      throw new NotSupportedException("PUP dedicated readiness contract changed.");
    var stepMethod=Method(GuardType,"Step");
    // ForceStep relies on Step calling the readiness method and setting Rigidbody.isKinematic, so
    // both calls are required.
    if(!Calls(stepMethod,ReadyMethod)
      ||!Calls(stepMethod,typeof(Rigidbody).GetProperty("isKinematic").GetSetMethod()))
      throw new NotSupportedException("PUP native body readiness/freeze contract changed.");
    var field=Field(GuardType,"coverage");
    // Emits a setter that writes an int into the guard's coverage field, casting the Component
    // argument to the guard type. The final true argument skips visibility checks so a non-public
    // field can be written.
    var method=new DynamicMethod("BotanicInvalidateNativeGuard",typeof(void),
      new[]{typeof(Component),typeof(int)},typeof(NativePup).Module,true);
    var il=method.GetILGenerator();
    il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Castclass,GuardType);
    il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Stfld,field); il.Emit(OpCodes.Ret);
    invalidate=(Action<Component,int>)method.CreateDelegate(typeof(Action<Component,int>));
  }

  /// <summary>
  /// The Unity bool conversions reject destroyed objects. The wrapper counts as active only for an
  /// enabled component in a multiplayer session.
  /// </summary>
  internal bool Active=>pup&&pup.isActiveAndEnabled&&ZNet.instance&&!ZNet.IsSinglePlayer;
  internal bool SessionReady
  {
    get
    {
      if(!Active) return true;
      // A client is ready once the manifest has arrived or it has been rejected; a server is ready
      // once the component's stored ZNet is the current one.
      if(!ZNet.instance.IsServer()) return manifest(pup)||rejected(pup);
      return ReferenceEquals(loaded(pup),ZNet.instance);
    }
  }
  internal int Coverage=>coverage(pup);
  internal int Zones=>zones(pup);
  internal bool Empty=>SessionReady&&recordCount()==0&&remoteCount()==0
    &&restoreCount()==0&&transitionCount()==0;

  /// <summary>
  /// Non-finite or huge input counts as relevant, so it is never skipped. Cells are 64 units wide:
  /// for x=100 and radius 10, x0=floor(90/64)=1 and x1=floor(110/64)=1, giving one column. Spans
  /// wider than 65 cells per axis return true without a scan.
  /// </summary>
  internal bool Relevant(Vector3 point,float radius)
  {
    if(!Finite(point.x)||!Finite(point.z)||!Finite(radius)||radius<0f||radius>1e8f
      ||Mathf.Abs(point.x)>1e8f||Mathf.Abs(point.z)>1e8f) return true;
    int x0=Mathf.FloorToInt((point.x-radius)/64f), x1=Mathf.FloorToInt((point.x+radius)/64f);
    int z0=Mathf.FloorToInt((point.z-radius)/64f), z1=Mathf.FloorToInt((point.z+radius)/64f);
    if((long)x1-x0>64||(long)z1-z0>64) return true;
    for(int x=x0;x<=x1;x++)for(int z=z0;z<=z1;z++){var cell=new Vector2Int(x,z);
      if(records(cell)||remote(cell)||restores(cell)) return true;}
    return false;
  }
  /// <summary>
  /// Any exception becomes false with a warning, so a failure reads as "not ready yet".
  /// </summary>
  internal bool ReadyPoint(Vector3 point,float radius)
  { try{return ReadyPointCore(point,radius);}catch(Exception error)
    { Plugin.Warn("Native collision readiness pending: "+error.Message); return false;}}
  /// <summary>
  /// Skips exact preparation and passes nativeProved on to the readiness check.
  /// </summary>
  internal bool PreparedPoint(Vector3 point,float radius,bool nativeProved)
  { try{return ReadyPointCore(point,radius,false,nativeProved);}catch(Exception error)
    { Plugin.Warn("Native collision readiness pending: "+error.Message); return false;}}

  /// <summary>
  /// Checks run in this order: inactive returns true; a session not ready, bad input or a radius
  /// over 56 returns false; a nearby zone transition returns false; an irrelevant area returns
  /// true; otherwise optional exact preparation and then readiness decide.
  /// </summary>
  bool ReadyPointCore(Vector3 point,float radius,bool prepare=true,bool nativeProved=false)
  {
    if(!Active) return true;
    if(!SessionReady||!Finite(point.x)||!Finite(point.y)||!Finite(point.z)
      ||!Finite(radius)||radius<0f||radius>56f||Mathf.Abs(point.x)>1e8f
      ||Mathf.Abs(point.z)>1e8f) return false;
    // The transition lookup runs only when transitions or restore cells exist.
    if(transitionCount()!=0||restoreCount()!=0) if(transition(point,radius)) return false;
    if(!Relevant(point,radius)) return true;
    return (!prepare||exact(point,radius))&&readiness.Ready(point,radius,nativeProved);
  }
  /// <summary>
  /// Bounds small enough for a single check (half-diagonal + 0.1 ≤ 56) use one point. Larger ones
  /// are split into 32-unit xz tiles.
  /// </summary>
  internal bool ReadyBounds(Bounds bounds)
  {
    var center=bounds.center;var extents=bounds.extents;float direct=extents.magnitude+.1f;
    if(direct<=56) return ReadyPoint(center,direct);
    // A NaN magnitude fails the comparison above and is rejected here. The 131072 limit caps each
    // axis at 4096 tiles.
    if(!Finite(direct)||extents.x<0||extents.y<0||extents.z<0
      ||bounds.size.x>131072f||bounds.size.z>131072f) return false;
    int xs=Mathf.CeilToInt(bounds.size.x/32), zs=Mathf.CeilToInt(bounds.size.z/32);
    xs=Mathf.Max(1,xs); zs=Mathf.Max(1,zs); if((long)xs*zs>4096) return false;
    var start=bounds.min;
    for(int x=0;x<xs;x++)for(int z=0;z<zs;z++){
      // Tiles on the last row or column can be narrower. For size.x=100 that gives xs=4 and a last
      // width of 100-96=4. A full 32x32 tile gets radius about 22.7+0.1.
      float sx=Mathf.Min(32,bounds.size.x-x*32), sz=Mathf.Min(32,bounds.size.z-z*32);
      var point=new Vector3(start.x+x*32+sx*.5f,center.y,start.z+z*32+sz*.5f);
      if(!ReadyPoint(point,Mathf.Sqrt(sx*sx+sz*sz)*.5f+.1f)) return false;}
    return true;
  }
  internal Component Existing(GameObject root)
  { return root?root.GetComponent(GuardType):null; }
  internal Component Attach(GameObject root)
  { return root?attach(root):null; }
  /// <summary>
  /// Saves the outer flag and ORs it with wait, so a nested call cannot clear an outer wait. The
  /// finally block restores it. Writing -1 into coverage before Step makes the guard re-evaluate.
  /// </summary>
  internal bool ForceStep(Component guard,bool wait)
  { if(!guard) return false;
    bool previous=ForceWait;
    try{ForceWait=previous||wait; invalidate(guard,-1); return step(guard);}
    finally{ForceWait=previous;}}
  internal bool NeededByNativeBody(Vector2Int cell)
  { return activeBodies(pup).Contains(cell); }

  static bool Finite(float value){ return !float.IsNaN(value)&&!float.IsInfinity(value); }

  /// <summary>
  /// Scans the method's original, unpatched IL for a load of the field.
  /// </summary>
  static bool ReadsField(MethodInfo method,FieldInfo field)
  {
    foreach(var instruction in PatchProcessor.GetOriginalInstructions(method))
      if(instruction.opcode==OpCodes.Ldfld&&field.Equals(instruction.operand)) return true;
    return false;
  }
  static bool Calls(MethodInfo method,MethodInfo target)
  {
    foreach(var instruction in PatchProcessor.GetOriginalInstructions(method))
      if(instruction.opcode==OpCodes.Call||instruction.opcode==OpCodes.Callvirt)
        if(target.Equals(instruction.operand)) return true;
    return false;
  }
  /// <summary>
  /// Finds the first sequence of loading the field, ldarg.1 and a call to Contains. After it there
  /// must be either ret, or brtrue to a label that starts "ldc.i4.1; ret". Only that first match
  /// decides.
  /// </summary>
  static bool RetainsBody(MethodInfo method,FieldInfo field)
  {
    var code=PatchProcessor.GetOriginalInstructions(method);
    var contains=field.FieldType.GetMethod("Contains",new[]{typeof(Vector2Int)});
    for(int i=0;i+3<code.Count;i++)
    {
      if(code[i].opcode!=OpCodes.Ldfld||!field.Equals(code[i].operand)
        ||code[i+1].opcode!=OpCodes.Ldarg_1||!contains.Equals(code[i+2].operand)) continue;
      var branch=code[i+3];
      if(branch.opcode==OpCodes.Ret) return true;
      if((branch.opcode!=OpCodes.Brtrue&&branch.opcode!=OpCodes.Brtrue_S)
        ||!(branch.operand is Label label)) return false;
      for(int j=i+4;j+1<code.Count;j++)
      {
        if(!code[j].labels.Contains(label)) continue;
        return code[j].opcode==OpCodes.Ldc_I4_1&&code[j+1].opcode==OpCodes.Ret;
      }
      return false;
    }
    return false;
  }
  /// <summary>
  /// Finds the first instruction that references ZNet.IsDedicated. It must be followed by brtrue to
  /// a label that starts with a local load, ldc.i4.1 and add.
  /// </summary>
  static bool LegacyDedicatedSkip(MethodInfo method)
  {
    var code=PatchProcessor.GetOriginalInstructions(method);
    var dedicated=typeof(ZNet).GetMethod("IsDedicated",Type.EmptyTypes);
    for(int i=0;i+1<code.Count;i++)
    {
      if(!dedicated.Equals(code[i].operand)) continue;
      var branch=code[i+1];
      if((branch.opcode!=OpCodes.Brtrue&&branch.opcode!=OpCodes.Brtrue_S)
        ||!(branch.operand is Label label)) return false;
      for(int j=i+2;j+2<code.Count;j++)
      {
        if(!code[j].labels.Contains(label)) continue;
        return code[j].opcode.Name.StartsWith("ldloc",StringComparison.Ordinal)
          &&code[j+1].opcode==OpCodes.Ldc_I4_1&&code[j+2].opcode==OpCodes.Add;
      }
      return false;
    }
    return false;
  }

  /// <summary>
  /// Finds public or non-public instance members and throws the matching Missing*Exception when
  /// absent.
  /// </summary>
  static FieldInfo Field(Type type,string name)
  { var result=type.GetField(name,BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);
    return result??throw new MissingFieldException(type.FullName,name); }
  static MethodInfo Method(Type type,string name)
  { var result=type.GetMethod(name,BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);
    return result??throw new MissingMethodException(type.FullName,name); }
  /// <summary>
  /// Builds a delegate closed over target, so callers do not pass the instance.
  /// </summary>
  static T Bind<T>(Type type,string name,object target) where T:class
  { return (T)(object)Delegate.CreateDelegate(typeof(T),target,Method(type,name)); }
  /// <summary>
  /// The emitted method takes the component type and a cell. Binding it to pup gives a one-argument
  /// Func that calls the field's ContainsKey.
  /// </summary>
  Func<Vector2Int,bool> Contains(Type type,string name)
  {
    var field=Field(type,name);
    var contains=field.FieldType.GetMethod("ContainsKey",new[]{typeof(Vector2Int)})
      ?? throw new MissingMethodException(field.FieldType.FullName,"ContainsKey");
    var method=new DynamicMethod("BotanicNativeContains_"+name,typeof(bool),
      new[]{type,typeof(Vector2Int)},typeof(NativePup).Module,true);
    var il=method.GetILGenerator();
    il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld,field); il.Emit(OpCodes.Ldarg_1);
    il.Emit(OpCodes.Callvirt,contains); il.Emit(OpCodes.Ret);
    return (Func<Vector2Int,bool>)method.CreateDelegate(typeof(Func<Vector2Int,bool>),pup);
  }
  /// <summary>
  /// Reads the field and calls its Count getter; the result is bound to pup like Contains.
  /// </summary>
  Func<int> Count(Type type,string name)
  {
    var field=Field(type,name);
    var method=new DynamicMethod("BotanicNativeCount_"+name,typeof(int),new[]{type},
      typeof(NativePup).Module,true);
    var il=method.GetILGenerator();
    il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld,field);
    il.Emit(OpCodes.Callvirt,field.FieldType.GetProperty("Count").GetGetMethod());
    il.Emit(OpCodes.Ret); return (Func<int>)method.CreateDelegate(typeof(Func<int>),pup);
  }
  /// <summary>
  /// Casts the Component argument to the declaring type before calling the method, so one delegate
  /// serves any guard instance.
  /// </summary>
  static T Open<T>(MethodInfo target) where T:class
  {
    var method=new DynamicMethod("BotanicNative_"+target.Name,target.ReturnType,
      new[]{typeof(Component)},typeof(NativePup).Module,true);
    var il=method.GetILGenerator();
    il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Castclass,target.DeclaringType);
    il.Emit(OpCodes.Call,target); il.Emit(OpCodes.Ret);
    return (T)(object)method.CreateDelegate(typeof(T));
  }
}

/// <summary>
/// TargetMethod reads Plugin.Native, so this class must be patched after Native is set. The prefix
/// returns false while ForceWait is set. On a dedicated server without native dedicated readiness,
/// it replaces the original with ReadyPoint. The postfix rechecks a true result with PreparedPoint,
/// passing whether the original ran.
/// </summary>
[HarmonyPatch]
static class NativeWaitPatch
{
  static MethodBase TargetMethod(){ return Plugin.Native.ReadyMethod; }
  [HarmonyPrefix] static bool Prefix(Vector3 __0,float __1,ref bool __result)
  { if(NativePup.ForceWait){ __result=false; return false; }
    if(Plugin.Native!=null&&Plugin.Native.Active&&ZNet.instance.IsDedicated()
      &&!Plugin.Native.NativeDedicatedReadiness)
    { __result=Plugin.Native.ReadyPoint(__0,__1); return false; }
    return true; }
  [HarmonyPostfix] static void Postfix(Vector3 __0,float __1,bool __runOriginal,ref bool __result)
  { var native=Plugin.Native;
    if(__result&&native!=null&&native.Active&&native.NativeDedicatedReadiness
      &&ZNet.instance.IsDedicated()) __result=native.PreparedPoint(__0,__1,__runOriginal);
  }
}

/// <summary>
/// Prepare skips the patch when the native method already checks body cells. The postfix only turns
/// false into true, and only for cells in the active body set.
/// </summary>
[HarmonyPatch]
static class NativeRetentionPatch
{
  [HarmonyPrepare] static bool Prepare(){ return Plugin.Native!=null&&!Plugin.Native.NativeBodyRetention; }
  static MethodBase TargetMethod(){ return Plugin.Native.RetainMethod; }
  [HarmonyPostfix] static void Postfix(Vector2Int __0,ref bool __result)
  { if(!__result&&Plugin.Native!=null&&Plugin.Native.Active)
      __result=Plugin.Native.NeededByNativeBody(__0); }
}
