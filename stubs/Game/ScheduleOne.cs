// Stand-in for the game's own classes (Il2CppScheduleOne): properties and their employees, the
// stations and racks those use, items, shops and suppliers. Plain objects that the host program
// builds from a world file and changes as its timeline says.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;

namespace Il2CppScheduleOne
{
    public static class Registry
    {
        public static readonly Dictionary<string, ItemDefinition> Items = new();

        public static ItemDefinition GetItem(string id) => id != null && Items.TryGetValue(id, out var def) ? def : null;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition
    {
        public string ID;
        public string Name;
        public int StackLimit;

        public ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance { ID = ID, Quantity = quantity };
    }

    public class ItemInstance
    {
        public string ID;
        public int Quantity;
    }

    public class ItemSlot
    {
        public ItemInstance ItemInstance { get; private set; }
        public int Quantity => ItemInstance?.Quantity ?? 0;
        public bool IsLocked;
        public bool IsAddLocked;

        public void SetStoredItem(ItemInstance instance, bool _internal = false) => ItemInstance = instance;

        /// <summary>Adds or takes items; a slot that reaches zero is empty.</summary>
        public void ChangeQuantity(int change, bool _internal = false)
        {
            if (ItemInstance == null) return;
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    /// <summary>Anything placed in a property: a station, or a storage unit holding racks.</summary>
    public class BuildableItem : MonoBehaviour
    {
        /// <summary>Where transit routes attach.</summary>
        public Transform LinkOrigin => transform;
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    /// <summary>What the six station kinds share: input slots and who is using the station.</summary>
    public class StationItem : BuildableItem
    {
        public readonly Il2CppSystem.Collections.Generic.List<ItemSlot> InputSlots = new();
        public NetworkObject PlayerUserObject;
        public NetworkObject NPCUserObject;
    }

    public class ChemistryStation : StationItem { }
    public class LabOven : StationItem { }
    public class MixingStation : StationItem { }
    public class Cauldron : StationItem { }
    public class PackagingStation : StationItem { }
    public class BrickPress : StationItem { }
}

namespace Il2CppScheduleOne.Storage
{
    /// <summary>A storage rack's slots; the player opens it and closes it again.</summary>
    public class StorageEntity : MonoBehaviour
    {
        public readonly Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots = new();
        public bool IsOpened { get; private set; }

        public void Open() => IsOpened = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnClosed() => IsOpened = false;
    }
}

namespace Il2CppScheduleOne.Management
{
    public class ObjectField
    {
        public BuildableItem SelectedObject;
    }

    public class AdvancedTransitRoute
    {
        public BuildableItem Source;
        public BuildableItem Destination;
    }

    public class RouteListField
    {
        public readonly Il2CppSystem.Collections.Generic.List<AdvancedTransitRoute> Routes = new();
    }

    public class BotanistConfiguration
    {
        public readonly ObjectField Supplies = new();
    }

    public class ChemistConfiguration
    {
        public readonly Il2CppSystem.Collections.Generic.List<ChemistryStation> ChemStations = new();
        public readonly Il2CppSystem.Collections.Generic.List<LabOven> LabOvens = new();
        public readonly Il2CppSystem.Collections.Generic.List<MixingStation> MixStations = new();
        public readonly Il2CppSystem.Collections.Generic.List<Cauldron> Cauldrons = new();
    }

    public class PackagerConfiguration
    {
        public readonly Il2CppSystem.Collections.Generic.List<PackagingStation> AssignedStations = new();
        public readonly Il2CppSystem.Collections.Generic.List<BrickPress> AssignedBrickPresses = new();
        public readonly RouteListField Routes = new();
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public string FirstName;
    }

    public class NPCRelationData
    {
        public bool Unlocked;
    }

    public static class NPCManager
    {
        public static readonly Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry = new();
    }
}

namespace Il2CppScheduleOne.Employees
{
    public class Employee : NPC { }

    public class Botanist : Employee
    {
        public readonly BotanistConfiguration configuration = new();
    }

    public class Chemist : Employee
    {
        public readonly ChemistConfiguration configuration = new();
    }

    public class Packager : Employee
    {
        public readonly PackagerConfiguration configuration = new();
    }
}

namespace Il2CppScheduleOne.Economy
{
    /// <summary>An NPC who sells through its own shop once the player has unlocked them.</summary>
    public class Supplier : NPC
    {
        public readonly NPCRelationData RelationData = new();
        public readonly ShopInterface Shop = new();
    }
}

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static readonly Il2CppSystem.Collections.Generic.List<Property> OwnedProperties = new();

        public string PropertyName;
        public readonly Il2CppSystem.Collections.Generic.List<Employee> Employees = new();
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public class ShopInterface : MonoBehaviour
    {
        public static readonly Il2CppSystem.Collections.Generic.List<ShopInterface> AllShops = new();

        public string ShopName;
        public readonly Il2CppSystem.Collections.Generic.List<ShopListing> Listings = new();
    }

    public class ShopListing
    {
        public ItemDefinition Item;
        public float Price;
        public bool IsUnlimitedStock;
        public int CurrentStock;

        public void RemoveStock(int quantity) => CurrentStock -= quantity;
    }
}
