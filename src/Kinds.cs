using System;

namespace TooManyLags
{
    // Managed object categories; one bit each, in the order of config section "10 - Object Categories".
    // Unknown, Mobs and NativeMob name the empty kind (no category): unmanaged objects, commits without an
    // initial kind and mob handoffs all travel as 0.
    [Flags]
    internal enum Kinds
    {
        None = 0,
        Unknown = None,
        Mobs = None,
        NativeMob = None,
        Doors = 1 << 0,
        Seats = 1 << 1,
        Beds = 1 << 2,
        Workstations = 1 << 3,
        Smelters = 1 << 4,
        CookingStations = 1 << 5,
        Fireplaces = 1 << 6,
        Beehives = 1 << 7,
        SapCollectors = 1 << 8,
        Wards = 1 << 9,
        MapTables = 1 << 10,
        Wisplights = 1 << 11,
        TamedAnimals = 1 << 12,
        Containers = 1 << 13,
        ItemStands = 1 << 14,
        Signs = 1 << 15,
        Portals = 1 << 16,
        Fermenters = 1 << 17,
        Incinerators = 1 << 18,
        Defenses = 1 << 19,
        ShieldGenerators = 1 << 20,
        Pickables = 1 << 21,
        LooseItems = 1 << 22,
        PhysicsObjects = 1 << 23,
        Offerings = 1 << 24,
        Vehicles = 1 << 25,
        OtherInteractables = 1 << 26,
        WorldMarkers = 1 << 27,
        // Not a config category: static building pieces of the static grid.
        StaticBuildings = 1 << 28
    }
}
