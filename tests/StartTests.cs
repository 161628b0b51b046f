/*
 * Gets the mod through Play.Mod, which builds a RestockCore and calls OnInitializeMelon only while
 * none exists. The test then checks the WorkerAutoRestock preference entries and their values, and
 * that Harmony holds a postfix on StorageEntity's OnClosed.
 */
using HarmonyLib;
using Il2CppScheduleOne.Storage;
using MelonLoader;
using Xunit;

// The mod keeps its state in statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkerRestock.Tests;

public class StartTests
{
    [Fact]
    public void Start_registers_the_preferences_and_patches_storage_closing()
    {
        _ = Play.Mod; // new RestockCore, then OnInitializeMelon

        var cat = MelonPreferences.GetCategory("WorkerAutoRestock");
        Assert.NotNull(cat);
        Assert.True(MelonPreferences.GetEntry<bool>("WorkerAutoRestock", "Enabled").Value);
        Assert.True(MelonPreferences.GetEntry<bool>("WorkerAutoRestock", "Messages").Value);
        Assert.Equal("Cash", MelonPreferences.GetEntry<string>("WorkerAutoRestock", "PayFrom").Value);
        // OnClosed is looked up as declared on StorageEntity itself.
        var patches = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(StorageEntity), "OnClosed"));
        Assert.NotEmpty(patches.Postfixes);
    }
}
