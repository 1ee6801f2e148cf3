/*
 * Tests the recipe-pinning plug-in. Middle clicks on recipe rows, the craft button, the recipe
 * icon or requirement slots pin entries, which are drawn as cards in an overlay and saved in the
 * local player's custom data under the plug-in id. The constructor loads the plug-ins, opens the
 * crafting GUI and lets 0.1 s pass. Cards and Shown each run 0.2 s first, so the overlay is
 * redrawn before it is read. MaxPins, 3 by default, caps the list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class PinTests : PluginTest
{
    readonly Crafting world;
    readonly BaseUnityPlugin plugin;

    public PinTests()
    {
        world = new Crafting();
        plugin = Host.Load().Single(p => p is PinRecipes.Plugin);
        world.Gui.Show();
        Host.Run(0.1f);
    }

    /// <summary>
    /// Binding the same section and key returns the plug-in's own entry, so setting Value here
    /// changes the plug-in's limit.
    /// </summary>
    ConfigEntry<int> MaxPins => plugin.Config.Bind("General", "MaxPins", 3, null);
    List<ItemDrop.ItemData> Carried => world.Player.GetInventory().GetAllItems();

    List<string> Cards()
    {
        Host.Run(0.2f);
        return world.Cards();
    }

    bool Shown(GameObject target)
    {
        Host.Run(0.2f);
        return target.activeSelf;
    }

    /// <summary>
    /// Takes each card's first part: a recipe with its count, or a resource line.
    /// </summary>
    List<string> Heads() => Cards().Select(c => c.Split(", ")[0]).ToList();

    [Fact]
    public void P1_Load_binds_MaxPins_and_hooks_the_recipe_list_and_requirements()
    {
        string file = File.ReadAllText(Path.Combine(Config, PinRecipes.Plugin.Id + ".cfg"));
        Assert.Contains("[General]", file);
        Assert.Contains("MaxPins = 3", file);
        Assert.Contains("From 0 to 30", file);
        foreach (string hook in new[] { "UpdateRecipeList", "SetupRequirement", "HideRequirement" })
            Assert.Contains(PinRecipes.Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), hook)).Owners);
    }

    [Fact]
    public void P2_Middle_click_pins_a_recipe_at_its_next_quality()
    {
        // Pinning with a carried item pins its upgrade, shown as q2.
        Crafting.Middle(world.Row("Sword", Carried[4]));
        world.Gui.SetRecipe(0, 1);
        Crafting.Middle(world.Gui.m_craftButton.gameObject);
        // Together, the clicks on the craft button and on the recipe icon leave one card for the
        // selected variant.
        Crafting.Middle(world.Gui.m_recipeIcon.gameObject);
        Crafting.Middle(world.Row("Torch"));
        Assert.Equal(new[] { "Sword variant q2 [2]", "Sword variant []", "Torch [12]" }, Heads());
        // A fourth pin pushes out the oldest one, the sword upgrade.
        Crafting.Middle(world.Row("Fuel"));
        Carried[3].m_quality = 3;
        // With the item at quality 3, this click adds no pin.
        Crafting.Middle(world.Row("Sword", Carried[3]));
        Assert.Equal(new[] { "Sword variant []", "Torch [12]", "Fuel [10]" }, Heads());
        MaxPins.Value = 0;
        Crafting.Middle(world.Row("Torch"));
        // With MaxPins at 0, every pin is gone and the new click adds none.
        Assert.Empty(Cards());
        MaxPins.Value = 3;
        world.Gui.Hide();
        // With the crafting GUI hidden, a middle click pins nothing.
        Crafting.Middle(world.Row("Torch"));
        Assert.Empty(Cards());
    }

    [Fact]
    public void P3_Middle_click_on_a_requirement_pins_its_resource_with_the_amount_shown()
    {
        world.Gui.m_multiCraftAmount = 2;
        world.Gui.SetRecipe(0, 0);
        Crafting.Middle(world.Gui.m_recipeRequirementList[0]);
        // Two clicks on the same slot leave a single Wood card needing 8, with the multi-craft
        // amount of 2 in effect.
        Crafting.Middle(world.Gui.m_recipeRequirementList[0]);
        Recipe torch = world.Gui.m_availableRecipes[3].Recipe;
        torch.m_resources = torch.m_resources.Take(1).ToArray();
        world.Gui.SetRecipe(3, 0);
        // The torch now has one resource, so its second slot pins nothing.
        Crafting.Middle(world.Gui.m_recipeRequirementList[1]);
        Assert.Equal(new[] { "Wood 20/8" }, Cards());
    }

    [Fact]
    public void P4_Cards_sit_bottom_right_scaled_to_the_first_quick_slot_right_to_left_and_wrapping()
    {
        ((RectTransform)world.Canvas.transform).sizeDelta = new Vector2(700, 1080);
        Crafting.Middle(world.Row("Torch"));
        Crafting.Middle(world.Row("Fuel"));
        Crafting.Middle(world.Row("Sword"));
        Cards();
        // The first quick slot is 70 high at scale 1.2, 20 above the bottom; a requirement slot is 64 wide.
        float scale = 70 * 1.2f / 64;
        RectTransform root = (RectTransform)world.Overlay;
        Assert.Equal((new Vector2(1, 0), new Vector2(1, 0)), (root.anchorMin, root.pivot));
        // The scale is 84 / 64 = 1.3125.
        Assert.Equal(scale, root.localScale.x, 4);
        // The height is 20 - 6 × 1.3125 = 12.125. The width is (700 - 48) / 1.3125 ≈ 496.8, so two
        // cards with a 16 gap (456) fit, while a third would need 692 and wraps 88 up, which is 76
        // plus a 12 gap.
        Assert.Equal(20 - 6 * scale, root.anchoredPosition.y, 4);
        // Cards are 220 wide and 76 high; two fit in (700 - 48) / scale.
        Assert.Equal(new[] { new Vector2(0, 0), new Vector2(-236, 0), new Vector2(0, 88) },
            Enumerable.Range(0, 3).Select(i => ((RectTransform)root.GetChild(i)).anchoredPosition));
    }

    [Fact]
    public void P4_Counts_follow_the_inventory_for_plain_one_ingredient_and_upgrade_recipes()
    {
        Crafting.Middle(world.Row("Torch"));
        Crafting.Middle(world.Row("Fuel"));
        Crafting.Middle(world.Row("Sword", Carried[3]));
        Assert.Equal(new[] { "Torch [12], Wood 20/1, Resin 6/1", "Fuel [10], Wood 20/5, Resin 6/2", "Sword q2 [2], Wood 20/2, Stone 3/1" }, Cards());
        Carried.RemoveAt(2);
        // Indices shift after the first removal, so this removes what was item 4.
        Carried.RemoveAt(3);
        // Without resin the torch can't be crafted, and the missing resource is marked short.
        Assert.Equal(new[] { "Torch [], Wood 20/1, Resin 0/1 short", "Fuel [4], Wood 20/5, Resin 0/2 short", "Sword q2 [], Wood 20/2, Stone 3/1" }, Cards());
    }

    [Fact]
    public void P4_Overlay_hides_while_dead_with_the_HUD_hidden_or_with_the_map_open()
    {
        Crafting.Middle(world.Row("Torch"));
        Cards();
        GameObject overlay = world.Overlay.gameObject;
        Assert.True(Shown(overlay));
        world.Player.m_health = 0;
        Assert.False(Shown(overlay));
        world.Player.m_health = 100;
        Hud.instance.m_rootObject.SetActive(false);
        Assert.False(Shown(overlay));
        Hud.instance.m_rootObject.SetActive(true);
        // An open map hides the overlay as well.
        Minimap.instance.m_open = true;
        Assert.False(Shown(overlay));
    }

    [Fact]
    public void P5_The_remove_button_shows_only_while_the_inventory_is_open_and_unpins()
    {
        Crafting.Middle(world.Row("Torch"));
        Crafting.Middle(world.Row("Fuel"));
        Cards();
        // Card 0 is the Torch card, and each card has a RemovePin child.
        GameObject remove = world.Overlay.GetChild(0).Find("RemovePin").gameObject;
        world.Gui.Hide();
        Assert.False(Shown(remove));
        world.Gui.Show();
        Assert.True(Shown(remove));
        // A left click on the button removes the Torch pin.
        EventSystem.Click(remove, PointerEventData.InputButton.Left);
        Assert.Equal(new[] { "Fuel [10]" }, Heads());
    }

    [Fact]
    public void P6_Pins_are_saved_per_character_and_bad_saved_entries_are_dropped()
    {
        Crafting.Middle(world.Row("Torch"));
        Player first = world.Player;
        Assert.Contains("Recipe_Torch", first.m_customData[PinRecipes.Plugin.Id]);
        world.NewPlayer("Bjorn").m_customData[PinRecipes.Plugin.Id] = "{\"entries\":[{\"recipe\":\"Recipe_Fuel\",\"quality\":0},null," +
            "{\"resource\":\"Stone\",\"resourceAmount\":2},{\"recipe\":\"Recipe_Fuel\",\"quality\":1},{\"recipe\":\"Recipe_Sword\",\"quality\":1}," +
            "{\"resource\":\"Wood\",\"resourceAmount\":3},{\"resource\":\"\",\"recipe\":\"Recipe_Torch\",\"quality\":1,\"variant\":-1}]}";
        // Of the seven saved entries three survive. The null, the Stone resource, one Fuel entry
        // and the Torch entry with variant -1 are dropped.
        Assert.Equal(new[] { "Fuel [10]", "Sword []", "Wood 20/3" }, Heads());
        Player.m_localPlayer = first;
        // Switching back shows the first character's own pins.
        Assert.Equal(new[] { "Torch [12]" }, Heads());
        world.NewPlayer("Sigrid").m_customData[PinRecipes.Plugin.Id] = "{";
        // Unreadable saved data gives no pins and a log line.
        Assert.Empty(Cards());
        Assert.Contains("Could not read saved pins", Log);
    }

    [Fact]
    public void P7_Lowering_MaxPins_trims_the_oldest_pins_saves_and_redraws()
    {
        Crafting.Middle(world.Row("Torch"));
        Crafting.Middle(world.Row("Fuel"));
        Cards();
        MaxPins.Value = 1;
        // Lowering the limit trims the oldest pin, Torch, and saves at once.
        Assert.DoesNotContain("Recipe_Torch", world.Player.m_customData[PinRecipes.Plugin.Id]);
        // The config file is also written with the new value.
        Assert.Contains("MaxPins = 1", File.ReadAllText(plugin.Config.ConfigFilePath));
        Assert.Equal(new[] { "Fuel [10]" }, Heads());
    }
}
