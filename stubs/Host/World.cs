// Part of the host program that stands in for the game: builds the game's stand-in objects from a
// world file (JSON), loads the save, and plays the file's timeline frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using FybCommon;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using UnityEngine;
using Property = Il2CppScheduleOne.Property.Property;

namespace Host;

public sealed class World
{
    /// <summary>Seconds of game time per frame.</summary>
    public const float Step = 0.1f;

    // ---- the world file ----------------------------------------------------------------------------
    public sealed class File
    {
        public List<ItemFile> Items = new();
        public List<ShopFile> Shops = new();
        public List<ShopFile> Suppliers = new();
        public float Cash, Bank;
        public bool Server = true;
        /// <summary>Null when the companion add-on is not installed.</summary>
        public CompanionFile Companion;
        public List<PropertyFile> Properties = new();
        public List<EventFile> Timeline = new();
    }
    public sealed class ItemFile { public string Id, Name; public int StackLimit; }
    /// <summary>A shop (Name) or a supplier (FirstName, Unlocked).</summary>
    public sealed class ShopFile { public string Name, FirstName; public bool Unlocked; public List<ListingFile> Listings = new(); }
    /// <summary>Stock left out means unlimited.</summary>
    public sealed class ListingFile { public string Item; public float Price; public int? Stock; }
    public sealed class CompanionFile { public Dictionary<string, LevelFile> Levels = new(); }
    public sealed class LevelFile { public string Id; public int Qty; }
    public sealed class PropertyFile
    {
        public string Name;
        public List<PlaceFile> Racks = new();
        /// <summary>Kind: ChemistryStation, LabOven, MixingStation, Cauldron, PackagingStation or BrickPress.</summary>
        public List<PlaceFile> Stations = new();
        public List<EmployeeFile> Employees = new();
    }
    public sealed class PlaceFile { public string Id, Kind; public float[] Position = { 0, 0, 0 }; public List<SlotFile> Slots = new(); }
    public sealed class SlotFile { public string Item; public int Qty; public bool Locked; }
    /// <summary>Role Botanist (Supplies: a rack id), Chemist or Packager (Stations: ids; Routes: rack to station).</summary>
    public sealed class EmployeeFile { public string Role, Supplies; public List<string> Stations = new(); public List<RouteFile> Routes = new(); }
    public sealed class RouteFile { public string From, To; }
    /// <summary>
    /// At a second of the run, Do one of: take (a worker), put (the player), open, close (a rack),
    /// use, stop (a station; By "npc" or "player"), listing (Shop, Item, new Price and/or Stock),
    /// save, unload, load, end.
    /// </summary>
    public sealed class EventFile
    {
        public float At;
        public string Do, Target, Item, By, Shop;
        public int Slot, Qty;
        public float? Price;
        public int? Stock;
    }

    private static readonly JsonSerializerOptions Options = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };

    // ---- the objects built from it -----------------------------------------------------------------
    private readonly File _file;
    private readonly Dictionary<string, BuildableItem> _places = new();
    private readonly List<(string Property, string Id, string Key, Il2CppSystem.Collections.Generic.List<ItemSlot> Slots)> _spots = new();
    private MethodInfo _companionUpdate;
    private float _start;

    public static World Load(string path) => Parse(System.IO.File.ReadAllText(path));

    public static World Parse(string json) => new World(JsonSerializer.Deserialize<File>(json, Options));

    private World(File file)
    {
        _file = file;
        Registry.Items.Clear();
        ShopInterface.AllShops.Clear();
        NPCManager.NPCRegistry.Clear();
        Property.OwnedProperties.Clear();

        foreach (var it in file.Items) Registry.Items[it.Id] = new ItemDefinition { ID = it.Id, Name = it.Name, StackLimit = it.StackLimit };
        foreach (var sf in file.Shops)
        {
            var shop = new ShopInterface { ShopName = sf.Name };
            AddListings(shop, sf);
            ShopInterface.AllShops.Add(shop);
        }
        foreach (var sf in file.Suppliers)
        {
            var sup = new Supplier { FirstName = sf.FirstName };
            sup.RelationData.Unlocked = sf.Unlocked;
            sup.Shop.ShopName = sf.FirstName;
            AddListings(sup.Shop, sf);
            NPCManager.NPCRegistry.Add(sup);
        }
        foreach (var pf in file.Properties) Property.OwnedProperties.Add(BuildProperty(pf));
        if (file.Companion != null) InstallCompanion(file.Companion);
    }

    private static void AddListings(ShopInterface shop, ShopFile sf)
    {
        foreach (var lf in sf.Listings)
            shop.Listings.Add(new ShopListing
            {
                Item = Registry.GetItem(lf.Item), Price = lf.Price,
                IsUnlimitedStock = lf.Stock == null, CurrentStock = lf.Stock ?? 0,
            });
    }

    private Property BuildProperty(PropertyFile pf)
    {
        var prop = new Property { PropertyName = pf.Name };
        foreach (var rf in pf.Racks)
        {
            // A storage unit holding one rack at its own position.
            var unit = new BuildableItem { name = rf.Id };
            var rack = new StorageEntity { name = rf.Id };
            unit.AddChild(rack);
            unit.transform.position = rack.transform.position = ToVector(rf.Position);
            FillSlots(rack.ItemSlots, rf.Slots);
            prop.AddChild(unit);
            _places[rf.Id] = unit;
            _spots.Add((pf.Name, rf.Id, "S" + PosKey(rack.transform.position), rack.ItemSlots));
        }
        foreach (var sf in pf.Stations)
        {
            StationItem st = sf.Kind switch
            {
                "ChemistryStation" => new ChemistryStation(), "LabOven" => new LabOven(),
                "MixingStation" => new MixingStation(), "Cauldron" => new Cauldron(),
                "PackagingStation" => new PackagingStation(), "BrickPress" => new BrickPress(),
                _ => throw new InvalidDataException($"unknown station kind '{sf.Kind}'"),
            };
            st.name = sf.Id;
            st.transform.position = ToVector(sf.Position);
            FillSlots(st.InputSlots, sf.Slots);
            prop.AddChild(st);
            _places[sf.Id] = st;
            _spots.Add((pf.Name, sf.Id, "T" + PosKey(st.transform.position), st.InputSlots));
        }
        foreach (var ef in pf.Employees)
        {
            Employee emp;
            switch (ef.Role)
            {
                case "Botanist":
                    var bot = new Botanist();
                    bot.configuration.Supplies.SelectedObject = ef.Supplies != null ? _places[ef.Supplies] : null;
                    emp = bot;
                    break;
                case "Chemist":
                    var chem = new Chemist();
                    foreach (var id in ef.Stations)
                        switch (_places[id])
                        {
                            case ChemistryStation s: chem.configuration.ChemStations.Add(s); break;
                            case LabOven s: chem.configuration.LabOvens.Add(s); break;
                            case MixingStation s: chem.configuration.MixStations.Add(s); break;
                            case Cauldron s: chem.configuration.Cauldrons.Add(s); break;
                        }
                    emp = chem;
                    break;
                case "Packager":
                    var pkg = new Packager();
                    foreach (var id in ef.Stations)
                        switch (_places[id])
                        {
                            case PackagingStation s: pkg.configuration.AssignedStations.Add(s); break;
                            case BrickPress s: pkg.configuration.AssignedBrickPresses.Add(s); break;
                        }
                    foreach (var rf in ef.Routes)
                        pkg.configuration.Routes.Routes.Add(new() { Source = _places[rf.From], Destination = _places[rf.To] });
                    emp = pkg;
                    break;
                default: throw new InvalidDataException($"unknown role '{ef.Role}'");
            }
            prop.Employees.Add(emp);
        }
        return prop;
    }

    private static void FillSlots(Il2CppSystem.Collections.Generic.List<ItemSlot> slots, List<SlotFile> files)
    {
        foreach (var f in files)
        {
            var slot = new ItemSlot { IsLocked = f.Locked };
            if (f.Item != null && f.Qty > 0) slot.SetStoredItem(Registry.GetItem(f.Item).GetDefaultInstance(f.Qty));
            slots.Add(slot);
        }
    }

    /// <summary>The companion's own assembly is loaded only here, as its mod would be.</summary>
    private void InstallCompanion(CompanionFile cf)
    {
        var type = Assembly.Load(new AssemblyName("HoldTheFort")).GetType("HoldTheFort.AutoRestock", true);
        var levels = (IDictionary)type.GetField("Levels").GetValue(null);
        var levelType = type.GetNestedType("Level");
        levels.Clear();
        foreach (var kv in cf.Levels)
        {
            var lv = Activator.CreateInstance(levelType);
            levelType.GetField("Id").SetValue(lv, kv.Value.Id);
            levelType.GetField("Qty").SetValue(lv, kv.Value.Qty);
            levels[kv.Key] = lv;
        }
        _companionUpdate = type.GetMethod("Update");
    }

    // ---- playing it --------------------------------------------------------------------------------

    /// <summary>Loads the save (balances, server, its data file), then runs frames through the timeline.</summary>
    public void Play(MelonMod mod, string dataFile)
    {
        S1API.Money.Money.Cash = _file.Cash;
        S1API.Money.Money.Online = _file.Bank;
        Il2CppFishNet.InstanceFinder.IsServer = _file.Server;
        _start = Time.unscaledTime;
        FortifyApi.OnLoaded(dataFile);

        var events = _file.Timeline.OrderBy(e => e.At).ToList();
        float end = events.Count > 0 ? events[^1].At : 0f;
        int next = 0;
        while (true)
        {
            float now = Time.unscaledTime - _start;
            for (; next < events.Count && events[next].At <= now + Step / 2; next++)
                if (!Happen(events[next], dataFile)) return;
            if (now > end) return;
            mod.OnUpdate();
            // Here the companion's restock always runs right after this mod's update, while under
            // MelonLoader the order of mods' updates follows their load order.
            _companionUpdate?.Invoke(null, null);
            // Game time moves forward by a fixed Step each frame, while Unity's unscaledTime
            // follows the real clock, so the same world file always plays out the same way here.
            Time.unscaledTime += Step;
            Time.frameCount++;
        }
    }

    /// <summary>Carries out one timeline event; false for the end of the run.</summary>
    private bool Happen(EventFile e, string dataFile)
    {
        Console.WriteLine($"[Game {e.At:0.0}s] {e.Do} {e.Target ?? e.Shop}".TrimEnd());
        switch (e.Do)
        {
            // A worker taking items is shown only as the slot count dropping at once, and no
            // employee walks to the rack or carries anything as in the game.
            case "take": Slot(e.Target, e.Slot).ChangeQuantity(-e.Qty); break;
            case "put":
                var slot = Slot(e.Target, e.Slot);
                if (slot.ItemInstance == null) slot.SetStoredItem(Registry.GetItem(e.Item).GetDefaultInstance(e.Qty));
                else slot.ChangeQuantity(e.Qty);
                break;
            case "open": Rack(e.Target).Open(); break;
            case "close": Rack(e.Target).OnClosed(); break;
            case "use":
            case "stop":
                var st = (StationItem)_places[e.Target];
                // A bare NetworkObject stands for whoever uses the station, and no actual player
                // or NPC is behind it.
                var user = e.Do == "use" ? new NetworkObject() : null;
                if (e.By == "player") st.PlayerUserObject = user; else st.NPCUserObject = user;
                break;
            case "listing":
                var l = Listing(e.Shop, e.Item);
                if (e.Price != null) l.Price = e.Price.Value;
                if (e.Stock != null) l.CurrentStock = e.Stock.Value;
                break;
            case "save": FortifyApi.OnSaving(dataFile); break;
            case "unload": FortifyApi.OnUnloaded(); break;
            case "load": FortifyApi.OnLoaded(dataFile); break;
            case "end": return false;
            default: throw new InvalidDataException($"unknown event '{e.Do}'");
        }
        return true;
    }

    private StorageEntity Rack(string id) => _places[id].GetComponentsInChildren<StorageEntity>(true)[0];

    public ItemSlot Slot(string id, int index) => _spots.First(s => s.Id == id).Slots[index];

    /// <summary>A listing of a shop, or of a supplier by first name.</summary>
    public ShopListing Listing(string shop, string item)
    {
        var shops = ShopInterface.AllShops.Concat(NPCManager.NPCRegistry.OfType<Supplier>().Select(s => s.Shop));
        return shops.First(s => s.ShopName == shop).Listings.First(l => l.Item.ID == item);
    }

    public void PrintState()
    {
        Console.WriteLine($"End state after {Time.unscaledTime - _start:0.0} s: cash ${S1API.Money.Money.Cash:0.##}, bank ${S1API.Money.Money.Online:0.##}");
        foreach (var (prop, id, key, slots) in _spots)
            for (int i = 0; i < slots.Count; i++)
            {
                var inst = slots[i].ItemInstance;
                Console.WriteLine($"  {prop} {key}#{i} ({id}): {(inst == null ? "empty" : $"{inst.Quantity}x {inst.ID}")}");
            }
        foreach (var shop in ShopInterface.AllShops.Concat(NPCManager.NPCRegistry.OfType<Supplier>().Select(s => s.Shop)))
            foreach (var l in shop.Listings)
                if (!l.IsUnlimitedStock) Console.WriteLine($"  {shop.ShopName} {l.Item.ID}: {l.CurrentStock} in stock");
    }

    private static Vector3 ToVector(float[] p) => new(p[0], p[1], p[2]);

    /// <summary>The mod's slot key format, so the end state names slots as its levels do.</summary>
    private static string PosKey(Vector3 p) => $"{p.x:0.0},{p.y:0.0},{p.z:0.0}";
}
