/*
 * Tests the chest plug-in's patch of Container.GetHoverText. Each test builds a chest, loads the
 * plug-ins through Host and reads the first line of the hover text, which gains a FULL or NO SLOTS
 * marker. The plug-in must remove its patch when it is destroyed. When another transpiler has
 * already changed the code it expects, it must refuse to patch and log why.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Xunit;

public class ChestTests : PluginTest
{
    [Fact]
    public void C1_Load_patches_the_hover_text_and_OnDestroy_removes_the_patch()
    {
        // The chest exists before loading, so the patch must change the text of a container that
        // already exists.
        Container chest = Chests.Chest("Chest", 1, 10);
        BaseUnityPlugin plugin = Host.Load()[0];
        Assert.Contains("Better Chest Status loaded.", Log);
        Assert.StartsWith("Chest ( FULL )\n", chest.GetHoverText());
        UnityEngine.Object.Destroy(plugin);
        Assert.StartsWith("Chest\n", chest.GetHoverText());
    }

    [Fact]
    public void C1_Load_undoes_its_patches_when_the_hover_code_does_not_match()
    {
        Harmony own = new("test.dropmarker");
        // Priority.First makes DropMarker run before the plug-in's transpiler, which then no
        // longer finds the game's empty marker in the code.
        own.Patch(AccessTools.Method(typeof(Container), "GetHoverText"),
            transpiler: new HarmonyMethod(typeof(ChestTests), nameof(DropMarker)) { priority = Priority.First });
        try
        {
            Container chest = Chests.Chest("Chest", 1, 10);
            Host.Load();
            Assert.Contains("Better Chest Status disabled: ", Log);
            Assert.False(Patched(BetterChestStatus.Plugin.PluginId));
            Assert.StartsWith("Chest\n", chest.GetHoverText());
        }
        finally { own.UnpatchSelf(); }
    }

    static IEnumerable<CodeInstruction> DropMarker(IEnumerable<CodeInstruction> code) =>
        code.Select(i => Equals(i.operand, " ( $piece_container_empty )") ? new CodeInstruction(OpCodes.Ldstr, " (empty)") : i);

    [Theory]
    [InlineData(2, new[] { 10, 10 }, "Chest ( FULL )")]
    [InlineData(2, new[] { 10, 4 }, "Chest ( NO SLOTS )")]
    [InlineData(2, new[] { 10 }, "Chest")]
    [InlineData(0, new int[0], "Chest ( $piece_container_empty )")]
    [InlineData(-1, new int[0], "Chest")]
    public void C2_Hover_name_tells_a_full_chest_from_one_without_slots(int slots, int[] stacks, string name)
    {
        Container chest = Chests.Chest("Chest", System.Math.Max(slots, 0), stacks);
        // A chest with no inventory keeps its plain name, while an empty chest with zero slots
        // keeps the game's own empty marker.
        if (slots < 0) chest.m_inventory = null;
        Host.Load();
        Assert.Equal(name, chest.GetHoverText().Split('\n')[0]);
    }
}
