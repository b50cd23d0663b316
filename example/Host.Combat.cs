namespace TooManyLags.Example;

using System.Globalization;
using System.Linq;

using UnityEngine;

// Fighting: hostile mob prefabs that think on their owner, the status effects hits give, and the local player's `hit`.
public sealed partial class Host {
    // A hostile mob: it walks to the closest player and attacks it with its claws (a one-second attack).
    private GameObject Mob(string prefab, Character.Faction faction, bool boss) {
        var template = Template(prefab, true, ZDO.ObjectType.Default, typeof(ZSyncTransform), typeof(Humanoid), typeof(MonsterAI));
        var mob = template.GetComponent<Humanoid>();
        mob.m_faction = faction;
        mob.m_boss = boss;
        mob.m_health = boss ? 500f : 40f;
        // Like the game's unarmed weapons, the claws are an item prefab of their own that every instance refers to.
        var claws = new GameObject(prefab + "_claws");
        claws.transform.SetParent(prefabs.transform, false);
        mob.m_unarmedWeapon = claws.AddComponent<ItemDrop>();
        var shared = mob.m_unarmedWeapon.m_itemData.m_shared;
        shared.m_name = "claws";
        shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        shared.m_attack = new Attack { m_attackAnimation = "attack" };
        return template;
    }

    // The status effects a hit can give (ObjectDB's list).
    private static void AddStatusEffects(ObjectDB db) {
        db.m_StatusEffects.Add(new StatusEffect { name = "Burning", m_ttl = 10f });
        db.m_StatusEffects.Add(new StatusEffect { name = "Poison", m_ttl = 20f });
    }

    // The local player hits a mob: the hit goes to the mob's owner, which applies damage and status effect.
    private void Hit(string[] args) {
        ZDO zdo = args.Length >= 2 && args.Length <= 4 ? Find(args[1]) : null;
        float damage = 10f;
        if (zdo == null || args.Length >= 3 && !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out damage)) {
            Terminal.AddString("Usage: hit <zdo id> [damage] [status]; status effects: "
                + string.Join(", ", ObjectDB.instance.m_StatusEffects.Select(effect => effect.name)));
            return;
        }
        var go = ZNetScene.instance.FindInstance(zdo.m_uid);
        var target = go ? go.GetComponent<Character>() : null;
        if (!player || !target || target.IsDead()) {
            Terminal.AddString(player ? zdo.m_uid + " is no living character here." : "There is no local player here (the dedicated server has none).");
            return;
        }
        var hit = new HitData { m_damage = damage, m_dir = (target.transform.position - player.transform.position).normalized };
        if (args.Length == 4) {
            hit.m_statusEffectHash = args[3].GetStableHashCode();
        }
        target.Damage(hit);
        Terminal.AddString("Hit " + zdo.m_uid + " for " + damage.ToString(CultureInfo.InvariantCulture) + (args.Length == 4 ? " with " + args[3] : "")
            + " (owner " + OwnerName(zdo.GetOwner()) + ").");
    }

    // What `objects` shows of a character loaded here: health, and on its owner its target, attack and status effects.
    private static string CharacterState(ZDO zdo) {
        var go = ZNetScene.instance.FindInstance(zdo.m_uid);
        var character = go ? go.GetComponent<Character>() : null;
        if (!character || character.IsPlayer()) {
            return "";
        }
        string text = string.Format(CultureInfo.InvariantCulture, " health={0:0.#}", character.GetHealth());
        if (!zdo.IsOwner()) {
            return text;
        }
        var ai = go.GetComponent<BaseAI>();
        var target = ai ? ai.GetTargetCreature() : null;
        text += " target=" + (target ? target.GetZDOID().ToString() : "none") + (character.InAttack() ? " attacking" : "");
        foreach (var effect in character.GetSEMan().GetStatusEffects()) {
            text += string.Format(CultureInfo.InvariantCulture, " {0}({1:0.0}s left)", effect.name, effect.m_ttl - effect.GetDuration());
        }
        return text;
    }
}
