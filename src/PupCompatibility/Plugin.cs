/*
 * Starts and tears down the compatibility layer. Start builds the NativePup wrapper, the support
 * bounds and a structural rewrite of the wear method. It then applies core patches, server
 * streaming and an ownership-change supplement, each under its own Harmony id. Failure of the
 * supplement is reported and leaves the rest active. Any other failure disposes the partial setup
 * and returns null. One static instance is kept, and Dispose unpatches and resets the shared
 * statics.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags.PupCompatibility;

sealed class Plugin : IDisposable
{
  internal const string Id="botanic.toomanylags.fgnaddon.pup";
  internal const string PupId="com.pup.instancecombiner.safe";
  internal const string ObberioId="com.Fire.FiresGhettoNetworkMod";
  /// <summary>
  /// Shared with the patch classes; null when the layer is inactive.
  /// </summary>
  internal static NativePup Native;
  static Plugin instance;
  Harmony core,streaming,takeover;
  bool supportInitialized,takeoverInitialized,disposed;

  /// <summary>
  /// Returns null when not requested, when the component is missing or destroyed, when the network
  /// assembly is null or when an external guard exists. A repeat call returns the existing
  /// instance.
  /// </summary>
  internal static Plugin Start(bool requested,MonoBehaviour pup,
    Assembly network,bool externalGuard)
  {
    if(!requested||!pup||network==null||externalGuard) return null;
    if(instance!=null) return instance;
    var result=new Plugin();
    try
    {
      // Must be set before the patch classes are processed, because their TargetMethod and Prepare
      // read it.
      Native=new NativePup(pup);
      Statics.Bounds=SupportBounds.Create();
      // Lets Dispose reset the statics only when they were set up.
      result.supportInitialized=true;
      // The result of Rewrite is not kept; an exception from it aborts startup through the outer
      // catch.
      StructuralTranspiler.Rewrite(PatchProcessor.GetOriginalInstructions(
        AccessTools.Method(typeof(WearNTear),"UpdateWear")),
        AccessTools.Field(typeof(WearNTear),"m_noSupportWear"),
        AccessTools.Method(typeof(Statics),"Evaluate"),
        AccessTools.Method(typeof(Statics),"Supported"));
      result.core=new Harmony(Id);
      foreach(var patch in new[]{typeof(Statics.WearPatch),typeof(Statics.SupportPatch),
        typeof(Statics.PreservePatch),typeof(Statics.RepairPatch),typeof(NativeWaitPatch),
        typeof(NativeRetentionPatch)})
        result.core.CreateClassProcessor(patch).Patch();
      result.streaming=new Harmony(Id+".streaming");
      PupServerStreaming.Install(result.streaming,pup.GetType().Assembly,true);
      result.takeover=new Harmony(Id+".obberio");
      try
      {
        // Set before Install so that a later Dispose resets the takeover state even after a
        // partial install.
        result.takeoverInitialized=true;
        ObberioTakeover.Install(result.takeover,network);
      }
      catch(Exception obberioError)
      {
        // Removes whatever the failed install patched and clears its state before reporting.
        result.takeover.UnpatchSelf();
        ObberioTakeover.Reset();
        TooManyLags.Plugin.Report("PUP ownership-change supplement unavailable; "
          +"collision/stability guards remain active. "
          +obberioError.GetBaseException().Message);
      }
      // Stored only after every step has succeeded.
      instance=result;
      return result;
    }
    catch(Exception error)
    {
      result.Dispose();
      TooManyLags.Plugin.Report("Built-in PUP compatibility inactive; native PUP retained. "
        +error.GetBaseException().Message);
      return null;
    }
  }

  internal static void Warn(string message)
  { TooManyLags.Plugin.Warn(message); }

  /// <summary>
  /// Idempotent. All three Harmony ids are unpatched before the shared statics and Native are
  /// cleared.
  /// </summary>
  public void Dispose()
  {
    if(disposed) return;
    disposed=true;
    if(takeover!=null) takeover.UnpatchSelf();
    if(core!=null) core.UnpatchSelf();
    if(streaming!=null) streaming.UnpatchSelf();
    if(takeoverInitialized) ObberioTakeover.Reset();
    if(supportInitialized) { Statics.Reset(); Statics.Bounds=null; }
    Native=null;
    if(ReferenceEquals(instance,this)) instance=null;
  }
}

/// <summary>
/// Patches Initialize on ServerZoneStreamBlock only when the type and members have the expected
/// shape. It returns false instead of throwing when they do not.
/// </summary>
static class PupServerStreaming
{
  internal static bool Install(Harmony harmony,Assembly pupAssembly,bool obberioLoaded)
  {
    if(!obberioLoaded) return false;
    var type=pupAssembly.GetType("ServerZoneStreamBlock",false);
    if(type==null||!typeof(Behaviour).IsAssignableFrom(type)) return false;
    var initialize=type.GetMethod("Initialize",
      BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.DeclaredOnly,
      null,Type.EmptyTypes,null);
    var initialized=type.GetField("initialized",
      BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
    if(initialize==null||initialize.ReturnType!=typeof(void)
      ||initialized==null||initialized.FieldType!=typeof(bool)) return false;
    harmony.Patch(initialize,prefix:new HarmonyMethod(typeof(PupServerStreaming),
      nameof(Prefix)));
    return true;
  }
  /// <summary>
  /// Marks the block initialized and disables it, then returns false so the original Initialize
  /// never runs.
  /// </summary>
  static bool Prefix(Behaviour __instance, ref bool ___initialized){
    ___initialized=true; __instance.enabled=false; return false; }
}
