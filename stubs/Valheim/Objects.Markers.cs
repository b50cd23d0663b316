// Stand-in for Valheim's interactable world-object components that TooManyLags classifies by type (the door also answers UseDoor).
using UnityEngine;

// Marker of components a player can use.
public interface Interactable { }

public class Door : MonoBehaviour, Interactable
{
    private static readonly int s_state = "state".GetStableHashCode();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() != null) m_nview.Register<bool>("UseDoor", UseDoor);
    }

    // Owner side: opens a closed door (forward or backward) and closes an open one.
    private void UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        // Only the state flips here; the game also plays door effects.
        zdo.Set(s_state, zdo.GetInt(s_state) != 0 ? 0 : forward ? 1 : -1);
    }
}
/// <summary>
/// These classes and Interactable are empty here; the game's interface declares Interact and
/// UseItem, and each class is a full component.
/// </summary>
public class Chair : MonoBehaviour, Interactable { }
public class Barber : MonoBehaviour, Interactable { }
public class Bed : MonoBehaviour, Interactable { }
public class CraftingStation : MonoBehaviour, Interactable { }
public class StationExtension : MonoBehaviour, Interactable { }
public class CookingStation : MonoBehaviour, Interactable { }
public class Fireplace : MonoBehaviour, Interactable { }
public class Beehive : MonoBehaviour, Interactable { }
public class SapCollector : MonoBehaviour, Interactable { }
public class MapTable : MonoBehaviour, Interactable { }
public class WispSpawner : MonoBehaviour, Interactable { }
public class ItemStand : MonoBehaviour, Interactable { }
public class ArmorStand : MonoBehaviour, Interactable { }
public class Teleport : MonoBehaviour, Interactable { }
public class Vegvisir : MonoBehaviour, Interactable { }
public class Fermenter : MonoBehaviour, Interactable { }
public class Trap : MonoBehaviour, Interactable { }
public class Turret : MonoBehaviour, Interactable { }
public class ShieldGenerator : MonoBehaviour, Interactable { }
public class PickableItem : MonoBehaviour, Interactable { }
public class Feast : MonoBehaviour, Interactable { }
public class OfferingBowl : MonoBehaviour, Interactable { }
public class ShipControlls : MonoBehaviour, Interactable { }

public class Ship : MonoBehaviour { }
public class CreatureSpawner : MonoBehaviour { }
public class SpawnArea : MonoBehaviour { }
public class SpawnSystem : MonoBehaviour { }
public class LineConnect : MonoBehaviour { }
