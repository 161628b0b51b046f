/*
 * Plays whole worlds through Play.Run and checks the outcome of each job: learning levels,
 * refilling, picking a price, paying, batching messages, saving, the companion's levels and the
 * server check. Each test edits the JSON or timeline of Play.Shelf's world and runs it. It then
 * reads slot quantities from the returned world, cash from Money.Cash, printed lines from the log
 * and sent messages from FortifyApi.Sent. Unedited, the 10 soil emptied at 10 s costs 10 × $10 =
 * $100.
 */
using System.Linq;
using System.Text.Json.Nodes;
using FybCommon;
using S1API.Money;
using Xunit;

namespace WorkerRestock.Tests;

/// <summary>One test for each job of the mod, played through the host's world loading and frames.</summary>
public class JobTests
{
    [Fact]
    public void Learn_levels_covers_the_spots_of_every_role()
    {
        var w = Play.Shelf();
        var prop = w["properties"][0].AsObject();
        string[] kinds = { "ChemistryStation", "LabOven", "MixingStation", "Cauldron", "PackagingStation", "BrickPress", "PackagingStation" };
        var stations = new JsonArray();
        // Seven stations, st0 to st6, sit at x = 4 to 10 and hold 10 soil each; st6 is the second
        // PackagingStation.
        for (int i = 0; i < kinds.Length; i++)
            stations.Add(JsonNode.Parse($$"""{ "id": "st{{i}}", "kind": "{{kinds[i]}}", "position": [{{i + 4}}, 0, 0], "slots": [ { "item": "soil", "qty": 10 } ] }"""));
        prop["stations"] = stations;
        prop["racks"].AsArray().Add(JsonNode.Parse("""{ "id": "pickup", "position": [2, 0, 2], "slots": [ { "item": "soil", "qty": 10 } ] }"""));
        prop["employees"].AsArray().Add(JsonNode.Parse("""{ "role": "Chemist", "stations": [ "st0", "st1", "st2", "st3" ] }"""));
        // The Packager carries from the pickup rack to st6, so pickup counts as one of its spots
        // but st6 is only a destination.
        prop["employees"].AsArray().Add(JsonNode.Parse("""{ "role": "Packager", "stations": [ "st4", "st5" ], "routes": [ { "from": "pickup", "to": "st6" } ] }"""));
        string[] spots = { "shelf", "pickup", "st0", "st1", "st2", "st3", "st4", "st5" };
        // Skip(1) drops the shelf, which the default timeline already empties, so all nine stocked
        // places are empty from 10 s.
        foreach (var id in spots.Skip(1).Append("st6"))
            w["timeline"].AsArray().Add(new JsonObject { ["at"] = 10, ["do"] = "take", ["target"] = id, ["qty"] = 10 });

        var (world, _) = Play.Run(w);

        foreach (var id in spots) Assert.Equal(10, world.Slot(id, 0).Quantity);
        Assert.Equal(0, world.Slot("st6", 0).Quantity); // nobody works there
    }

    [Fact]
    public void Restock_refills_an_emptied_slot_and_pays_for_it()
    {
        var (world, log) = Play.Run(Play.Shelf());

        Assert.Equal(10, world.Slot("shelf", 0).Quantity);
        Assert.Equal(900, Money.Cash);
        Assert.Contains("Restocked 10x Soil at Home ($100).", log);
    }

    [Fact]
    public void Price_list_takes_the_cheapest_shop_or_unlocked_supplier()
    {
        var w = Play.Shelf();
        w["shops"].AsArray().Add(JsonNode.Parse("""{ "name": "Dear", "listings": [ { "item": "soil", "price": 12 } ] }"""));
        // Per-unit prices are Shop $10, Dear $12, the unlocked supplier $8 and the locked one $2.
        // 920 = 1000 − 10 × $8, while the locked $2 would have left 980.
        w["suppliers"] = JsonNode.Parse("""
            [ { "firstName": "Albert", "unlocked": true, "listings": [ { "item": "soil", "price": 8 } ] },
              { "firstName": "Shirley", "unlocked": false, "listings": [ { "item": "soil", "price": 2 } ] } ]
            """);

        Play.Run(w);

        Assert.Equal(920, Money.Cash);
    }

    [Fact]
    public void Payment_short_of_money_buys_nothing_and_says_so_once()
    {
        // Running to 90 s lets many scans meet the unpaid slot, so the two Single checks prove the
        // failure is reported once.
        var w = Play.Shelf().EndAt(90);
        w["cash"] = 60;

        var (world, log) = Play.Run(w);

        Assert.Equal(0, world.Slot("shelf", 0).Quantity);
        Assert.Equal(60, Money.Cash);
        Assert.Single(FortifyApi.Sent, m => m.Title == "Restock skipped" && m.Text == "Not enough money for 10x Soil ($100).");
        Assert.Single(log.Split('\n'), l => l.Contains("Auto restock: not enough money for 10x Soil ($100)."));
    }

    [Fact]
    public void Messages_batch_the_restocks_into_one_a_minute()
    {
        var w = Play.Shelf().EndAt(70);
        // A second shelf slot of 5 soil is emptied at 30 s; refilling it costs 5 × $10 = $50.
        w["properties"][0]["racks"][0]["slots"].AsArray().Add(JsonNode.Parse("""{ "item": "soil", "qty": 5 }"""));
        w.Event("""{ "at": 30, "do": "take", "target": "shelf", "slot": 1, "qty": 5 }""");

        var (_, log) = Play.Run(w);

        Assert.Contains("Restocked 5x Soil", log);
        // Only the first refill's $100 reaches a message, because the 5x refill, logged later in
        // the same minute, is still waiting when the run ends.
        Assert.Equal(new[] { ("Workers restocked", "10x Soil: $100 spent.") }, FortifyApi.Sent);
    }

    [Fact]
    public void Save_and_load_keep_the_learned_levels()
    {
        // Learned at 5 s and saved; the worker empties the slot while the game is unloaded.
        var w = Play.Shelf().EndAt(40);
        // This moves the emptying into the gap between the unload at 8 s and the load at 10 s.
        w["timeline"][0]["at"] = 9;
        w.Event("""{ "at": 7, "do": "save" }""").Event("""{ "at": 8, "do": "unload" }""").Event("""{ "at": 10, "do": "load" }""");

        var (world, _) = Play.Run(w);

        Assert.Equal(10, world.Slot("shelf", 0).Quantity);
        // The key carries the shelf's position 1,0,2 and slot 0, with the level of 10 learned at 5
        // s.
        Assert.Equal("""{"S1.0,0.0,2.0#0":{"Id":"soil","Qty":10}}""", Play.Saved());
    }

    [Fact]
    public void Companion_is_skipped_and_its_levels_imported_where_none_is_known()
    {
        var w = Play.Shelf();
        w["timeline"].AsArray().RemoveAt(0);
        // Both slots start empty, so any quantity after the run comes from a refill up to a known
        // level.
        w["properties"][0]["racks"][0]["slots"] = JsonNode.Parse("[ {}, {} ]");
        w["companion"] = JsonNode.Parse("""
            { "levels": { "S1.0,0.0,2.0#0": { "id": "soil", "qty": 15 }, "S1.0,0.0,2.0#1": { "id": "soil", "qty": 8 } } }
            """);

        // Slot 0 keeps its saved 4 over the companion's 15, and slot 1 has no level of its own, so
        // it takes the companion's 8.
        var (world, log) = Play.Run(w, saved: """{"S1.0,0.0,2.0#0":{"Id":"soil","Qty":4}}""");

        Assert.DoesNotContain("[HoldTheFort]", log);
        Assert.Equal(4, world.Slot("shelf", 0).Quantity);
        Assert.Equal(8, world.Slot("shelf", 1).Quantity);
    }

    [Fact]
    public void Server_only_a_client_buys_nothing()
    {
        var w = Play.Shelf();
        w["server"] = false;

        var (world, _) = Play.Run(w);

        Assert.Equal(0, world.Slot("shelf", 0).Quantity);
        Assert.Equal(1000, Money.Cash);
    }
}
