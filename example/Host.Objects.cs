/*
 * Builds the remaining object templates, installs a process-wide Harmony postfix on the chest
 * response RPCs, and turns `use` into a local request plus a completion check. Each check is a
 * predicate with a deadline that Tick polls through CheckAnswers until it prints its result or
 * gives up. The postfix is static, so it reaches a host through `current`, which AddObjectPrefabs
 * sets; chest answers print only after that call.
 */
namespace TooManyLags.Example;

using System;
using System.Collections.Generic;
using System.Reflection;

using HarmonyLib;

using UnityEngine;

// The world objects of every kind that grid ownership moves (pickable, loose item, physics prop, tamed animal, refill station, static
// building piece), what `use` does with them, and the answers a player sees later: a chest's owner answering a request, an item
// picked up once its owner handed it over, a smelter's owner taking the fuel.
public sealed partial class Host {
    private const float AnswerSeconds = 5f;
    /// <summary>
    /// Shared by every host in the process and patched once; the postfix reports to `current`, the
    /// host that last added its prefabs.
    /// </summary>
    private static Harmony answers;
    private static Host current;
    /// <summary>
    /// Each entry holds a completion predicate, a deadline in unscaled seconds and the line printed
    /// if that deadline passes first.
    /// </summary>
    private readonly List<(Func<bool> Done, float Until, string Late)> waiting = new List<(Func<bool>, float, string)>();

    private void AddObjectPrefabs(ZNetScene scene) {
        // Set before the patch is installed, so the first answer the postfix sees already has a
        // host to print to.
        current = this;
        WatchAnswers();
        var mushroom = Template("Mushroom", true, ZDO.ObjectType.Default, typeof(ItemDrop));
        mushroom.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "Mushroom";
        scene.m_prefabs.Add(mushroom);
        var pickable = Template("Pickable_Mushroom", true, ZDO.ObjectType.Default, typeof(Pickable));
        // The pickable yields the mushroom template defined just above.
        pickable.GetComponent<Pickable>().m_itemPrefab = mushroom;
        scene.m_prefabs.Add(pickable);
        var log = Template("beech_log", true, ZDO.ObjectType.Default, typeof(Rigidbody), typeof(ZSyncTransform));
        log.GetComponent<ZSyncTransform>().m_syncBodyVelocity = true;
        scene.m_prefabs.Add(log);
        var wolf = Template("Wolf", true, ZDO.ObjectType.Default, typeof(ZSyncTransform), typeof(Character), typeof(Tameable));
        wolf.GetComponent<Character>().m_faction = Character.Faction.AnimalsVeg;
        scene.m_prefabs.Add(wolf);
        scene.m_prefabs.Add(Template("smelter", true, ZDO.ObjectType.Default, typeof(Smelter)));
        var wall = Piece("stone_wall_2x1", new Vector3(2f, 1f, 0.5f));
        wall.GetComponent<WearNTear>().m_staticPosition = true;
        scene.m_prefabs.Add(wall);
    }

    // A chest's owner answers open, stack and take-all requests with a response RPC; the player sees the chest open or "in use".
    private static void WatchAnswers() {
        // A second host reuses the existing patch; patching again would add a second postfix and
        // print every answer twice.
        if (answers != null) {
            return;
        }
        answers = new Harmony("example.host.answers");
        foreach (string response in new[] { "RPC_OpenResponse", "RPC_StackResponse", "RPC_TakeAllResponse" }) {
            answers.Patch(AccessTools.Method(typeof(Container), response), postfix: new HarmonyMethod(typeof(Host), nameof(Answered)));
        }
    }

    /// <summary>
    /// Harmony binds `__1` to the response method's second argument, read here as granted or
    /// refused. The method name gives the request, e.g. "RPC_TakeAllResponse" becomes "takeall".
    /// </summary>
    private static void Answered(Container __instance, bool __1, MethodBase __originalMethod) {
        var view = __instance.GetComponent<ZNetView>();
        // A dedicated server has no player, so it prints nothing.
        if (current != null && current.player && view.IsValid()) {
            string request = __originalMethod.Name.Replace("RPC_", "").Replace("Response", "").ToLowerInvariant();
            current.Terminal.AddString("Chest " + view.GetZDO().m_uid + ": " + request + (__1 ? " granted." : " refused (in use or no answer)."));
        }
    }

    // Runs the answers awaited by earlier `use` commands: each prints when it arrives, or says so after AnswerSeconds.
    private void CheckAnswers() {
        // Walks backwards so RemoveAt does not skip the entry after a removed one.
        for (int i = waiting.Count - 1; i >= 0; i--) {
            if (waiting[i].Done()) {
                waiting.RemoveAt(i);
            } else if (Time.unscaledTime > waiting[i].Until) {
                Terminal.AddString(waiting[i].Late);
                waiting.RemoveAt(i);
            }
        }
    }

    private void Await(Func<bool> done, string late) {
        waiting.Add((done, Time.unscaledTime + AnswerSeconds, late));
    }

    // `use` on the kinds above; false when the object is none of them.
    private bool UseObject(GameObject go, ZDO zdo, string[] args) {
        string id = zdo.m_uid.ToString();
        if (go.GetComponent<Pickable>() is Pickable pickable) {
            // False means the pickable was already picked, so no request went out.
            if (!pickable.Interact(player, false, false)) {
                Terminal.AddString(id + " is already picked.");
                return true;
            }
            Terminal.AddString("Asked " + OwnerName(zdo.GetOwner()) + " to pick " + id + ".");
            Await(() => pickable && pickable.IsPicked() && Say("Picked " + id + "."), id + " was not picked.");
        } else if (go.GetComponent<ItemDrop>() is ItemDrop item) {
            if (!player) {
                Terminal.AddString("Only a player picks items up.");
                return true;
            }
            Terminal.AddString("Picking up " + item.m_itemData.m_shared.m_name + " " + id + " (owner " + OwnerName(zdo.GetOwner()) + ").");
            // The closure reads inventory.Count when it fires, not at this point.
            var inventory = player.GetInventory().GetAllItems();
            item.Pickup(player);
            // Once the item is destroyed, the pickup succeeded. While it still exists and this
            // peer has become its owner, Pickup is retried; `&& false` keeps the entry waiting, so
            // a later frame can see the item gone.
            Await(() => !item ? Say("Picked up " + id + "; the inventory holds " + inventory.Count + " items.") : item.GetComponent<ZNetView>().IsOwner() && item.Pickup(player) && false,
                id + " could not be picked up.");
        } else if (go.GetComponent<Tameable>() is Tameable animal) {
            var character = go.GetComponent<Character>();
            if (character.IsTamed()) {
                Terminal.AddString(id + " is tame.");
                return true;
            }
            animal.Tame();
            Terminal.AddString("Fed " + id + " until it is tame; asked " + OwnerName(zdo.GetOwner()) + ".");
            Await(() => character && character.IsTamed() && Say(id + " is now tame."), id + " did not become tame.");
        } else if (go.GetComponent<Smelter>() is Smelter smelter) {
            // Fuel and queue size are taken before the request; the check completes when either
            // one changes.
            float fuel = smelter.GetFuel();
            int ore = smelter.GetQueueSize();
            // Only "ore" as the third word adds CopperOre; any other word, or none, adds fuel.
            bool addOre = args.Length > 2 && args[2] == "ore";
            if (addOre) {
                smelter.AddOre("CopperOre");
            } else {
                smelter.AddFuel();
            }
            Terminal.AddString("Asked " + OwnerName(zdo.GetOwner()) + " to add " + (addOre ? "ore" : "fuel") + " to " + id + ".");
            Await(() => smelter && (smelter.GetFuel() != fuel || smelter.GetQueueSize() != ore) && Say(id + " holds " + smelter.GetFuel() + " fuel and " + smelter.GetQueueSize() + " ore."),
                id + " took nothing (full, or no answer from its owner).");
        } else {
            // Lets Use print that nothing can be done with the object.
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns true so a predicate can print and report completion in the same expression.
    /// </summary>
    private bool Say(string line) {
        Terminal.AddString(line);
        return true;
    }
}
