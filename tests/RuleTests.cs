/*
 * Checks single rules by editing Play.Shelf's world and running it: what a scan learns and what
 * holds a refill back. It also checks how much a refill buys, when a new price counts, how PayFrom
 * splits a charge, the Messages and Enabled preferences and an unreadable saved value. Event times
 * such as 6.5, 9.5 and 12.5 s fall between the scans at 5, 8, 11 and 14 s, so one known scan sees
 * each change.
 */
using System.Linq;
using System.Text.Json.Nodes;
using FybCommon;
using S1API.Money;
using Xunit;

namespace WorkerRestock.Tests;

/// <summary>What a scan learns. Scans run 5 s after the load, then every 3 s.</summary>
public class ScanTests
{
    [Fact]
    public void Player_use_replaces_the_level()
    {
        var w = Play.Shelf().EndAt(35);
        // The worker's emptying moves to 20.5 s, well after the player's close at 7.5 s.
        w["timeline"][0]["at"] = 20.5;
        w.Event("""{ "at": 6.5, "do": "open", "target": "shelf" }""")
         .Event("""{ "at": 7, "do": "take", "target": "shelf", "qty": 6 }""")
         .Event("""{ "at": 7.5, "do": "close", "target": "shelf" }""");

        var (world, _) = Play.Run(w);

        // The level learned at 5 s is 10, the player's take leaves 4 and the close makes 4 the
        // level, so the refill brings 4.
        Assert.Equal(4, world.Slot("shelf", 0).Quantity);
    }

    [Fact]
    public void Unsellable_items_are_not_learned()
    {
        var w = Play.Shelf();
        // No shop lists junk, so it has no price.
        w["properties"][0]["racks"][0]["slots"][0]["item"] = "junk";

        var (world, _) = Play.Run(w);

        Assert.Equal(0, world.Slot("shelf", 0).Quantity);
        Assert.Equal(1000, Money.Cash);
    }

    [Fact]
    public void The_level_only_grows()
    {
        var w = Play.Shelf();
        w["timeline"][0]["at"] = 12.5;
        w["timeline"][0]["qty"] = 6;
        // The level is 10 at the 5 s scan and 15 after the put at 6.5 s. The take of 9 at 9.5 s
        // leaves 6, which the 11 s scan sees without lowering the level. The take of 6 at 12.5 s
        // empties the slot, and the refill brings it back to 15.
        w.Event("""{ "at": 6.5, "do": "put", "target": "shelf", "item": "soil", "qty": 5 }""")
         .Event("""{ "at": 9.5, "do": "take", "target": "shelf", "qty": 9 }""");

        var (world, _) = Play.Run(w);

        Assert.Equal(15, world.Slot("shelf", 0).Quantity);
    }

    [Fact]
    public void Gone_spots_lose_their_levels()
    {
        var w = Play.Shelf().EndAt(8).Event("""{ "at": 7, "do": "save" }""");

        // The saved level belongs to a rack at 9,9,9 that this world lacks; the save at 7 s holds
        // only the shelf's level.
        Play.Run(w, saved: """{"T9.0,9.0,9.0#0":{"Id":"soil","Qty":5}}""");

        Assert.Equal("""{"S1.0,0.0,2.0#0":{"Id":"soil","Qty":10}}""", Play.Saved());
    }
}

/// <summary>What holds a refill back: the emptied slot is still empty when the run ends.</summary>
public class HoldBackTests
{
    [Theory]
    [InlineData("locked slot")]
    [InlineData("route-fed station")]
    [InlineData("NPC at the station")]
    [InlineData("rack open")]
    [InlineData("rack closed under 6 s ago")]
    [InlineData("empty under 5 s")]
    [InlineData("under 20 s since the last refill")]
    public void A_refill_waits(string reason)
    {
        // Each case keeps the default emptying at 10 s and adds one obstacle; the run ends at 30 s
        // unless the case sets another end.
        var w = Play.Shelf();
        var prop = w["properties"][0].AsObject();
        string target = "shelf";
        switch (reason)
        {
            case "locked slot": prop["racks"][0]["slots"][0]["locked"] = true; break;
            case "route-fed station":
            case "NPC at the station":
                target = "st";
                prop["stations"] = JsonNode.Parse("""[ { "id": "st", "kind": "PackagingStation", "position": [7, 0, 0], "slots": [ { "item": "soil", "qty": 10 } ] } ]""");
                prop["employees"].AsArray().Add(JsonNode.Parse("""{ "role": "Packager", "stations": [ "st" ] }"""));
                // With a route from the shelf, the station is fed by that route; otherwise an NPC
                // uses it at 9 s, just before it empties.
                if (reason == "route-fed station") prop["employees"][1]["routes"] = JsonNode.Parse("""[ { "from": "shelf", "to": "st" } ]""");
                else w.Event("""{ "at": 9, "do": "use", "target": "st", "by": "npc" }""");
                // The emptying is retargeted to the station, which the final assertion reads
                // instead of the shelf.
                w["timeline"][0]["target"] = "st";
                break;
            case "rack open": w.Event("""{ "at": 9.5, "do": "open", "target": "shelf" }"""); break;
            case "rack closed under 6 s ago": w.Event("""{ "at": 9.5, "do": "close", "target": "shelf" }"""); break;
            // The scans at 11 and 14 s see the slot empty for 1 and 4 s, and the next one, at 17
            // s, falls after the 15.5 s end.
            case "empty under 5 s": w.EndAt(15.5f); break;
            case "under 20 s since the last refill":
                w.EndAt(40).Event("""{ "at": 18.5, "do": "take", "target": "shelf", "qty": 10 }""");
                break;
        }

        var (world, _) = Play.Run(w);

        Assert.Equal(0, world.Slot(target, 0).Quantity);
    }
}

/// <summary>How much a refill buys.</summary>
public class CapTests
{
    [Fact]
    public void The_stack_limit_caps_a_refill()
    {
        var w = Play.Shelf();
        // 30 soil becomes the learned level, which is over soil's stack limit of 20.
        w["properties"][0]["racks"][0]["slots"][0]["qty"] = 30;
        w["timeline"][0]["qty"] = 30;

        var (world, _) = Play.Run(w);

        Assert.Equal(20, world.Slot("shelf", 0).Quantity);
    }

    [Fact]
    public void A_limited_listing_caps_a_refill_and_loses_the_stock()
    {
        var w = Play.Shelf();
        // The shop's only listing has 4 units left.
        w["shops"][0]["listings"][0]["stock"] = 4;

        var (world, _) = Play.Run(w);

        Assert.Equal(4, world.Slot("shelf", 0).Quantity);
        Assert.Equal(0, world.Listing("Shop", "soil").CurrentStock);
    }

    [Fact]
    public void A_sold_out_listing_buys_nothing_and_says_so()
    {
        var w = Play.Shelf();
        w["shops"][0]["listings"][0]["stock"] = 0;

        var (world, log) = Play.Run(w);

        Assert.Equal(0, world.Slot("shelf", 0).Quantity);
        Assert.Contains("Auto restock: Soil is sold out at Shop.", log);
        Assert.Equal(new[] { ("Restock skipped", "Soil is sold out at Shop.") }, FortifyApi.Sent);
    }
}

public class PriceTests
{
    [Fact]
    public void The_rebuild_each_minute_picks_up_a_new_price()
    {
        // First refill at $10; the price drops at 20 s; after the rebuild (65 s) the next one is at $5.
        var w = Play.Shelf().EndAt(90)
            .Event("""{ "at": 20, "do": "listing", "shop": "Shop", "item": "soil", "price": 5 }""")
            .Event("""{ "at": 70.5, "do": "take", "target": "shelf", "qty": 10 }""");

        Play.Run(w);

        // 1000 − 10 × $10 − 10 × $5 = 850, while a second refill at $10 would have left 800.
        Assert.Equal(850, Money.Cash);
    }
}

/// <summary>How a $100 refill is paid with $1000 in the bank.</summary>
public class PaymentTests
{
    /// <summary>
    /// Each row charges $100. Cash takes it all from 150, leaving 50. CashThenBank takes the 60
    /// cash, then 40 from the bank (1000 → 960). Bank leaves the cash alone and takes the bank to
    /// 900.
    /// </summary>
    [Theory]
    [InlineData("Cash", 150, 50, 1000)]
    [InlineData("CashThenBank", 60, 0, 960)]
    [InlineData("Bank", 60, 60, 900)]
    public void PayFrom_splits_the_charge(string payFrom, float cash, float cashAfter, float bankAfter)
    {
        var w = Play.Shelf();
        w["cash"] = cash;

        Play.Run(w, payFrom);

        Assert.Equal((cashAfter, bankAfter), (Money.Cash, Money.Online));
    }
}

public class MessageTests
{
    [Fact]
    public void Messages_off_keep_the_log_but_send_nothing()
    {
        var (world, log) = Play.Run(Play.Shelf(), messages: false);

        Assert.Equal(10, world.Slot("shelf", 0).Quantity);
        Assert.Contains("Restocked 10x Soil", log);
        Assert.Empty(FortifyApi.Sent);
    }

    [Fact]
    public void Enabled_off_buys_nothing()
    {
        var (world, _) = Play.Run(Play.Shelf(), enabled: false);

        Assert.Equal(0, world.Slot("shelf", 0).Quantity);
    }

    [Fact]
    public void A_failure_is_told_again_after_30_minutes()
    {
        // 1830 s is just over 30 minutes, long enough for the first report and one repeat.
        var w = Play.Shelf().EndAt(1830);
        w["cash"] = 60;

        Play.Run(w);

        Assert.Equal(2, FortifyApi.Sent.Count(m => m.Title == "Restock skipped"));
    }
}

public class SaveTests
{
    [Fact]
    public void An_unreadable_saved_value_is_logged_and_the_mod_starts_fresh()
    {
        var (world, log) = Play.Run(Play.Shelf(), saved: "not json");

        Assert.Contains("Couldn't read the saved restock levels", log);
        // The slot still fills to 10, so the bad value drops only the saved levels and learning
        // starts over.
        Assert.Equal(10, world.Slot("shelf", 0).Quantity);
    }
}
