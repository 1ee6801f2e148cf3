/*
 * Builds a small crafting world and uses it to test the pin-recipe plug-in. It sets up an ObjectDB
 * with six items and three recipes, a 1920 x 1080 GUI canvas, and a local player. Play
 * middle-clicks recipe rows and a requirement row, runs frames, and prints the cards the plug-in
 * builds under the canvas child "PinRecipes". Cards turns each card's children back into text.
 * Host.Start must run before the world is built, because it destroys every object. Host.Load runs
 * after, so the plug-ins' Awake sees the items, GUI and player already in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Part 002's world: items, recipes (a sword with upgrades, torches made two at a time, fuel from
/// either ingredient), a player and the game's GUI on one 1920 x 1080 canvas.
/// </summary>
public sealed class Crafting
{
    /// <summary>
    /// Keyed by the plain item name. Recipe, Need and Carry all look items up here, so they only
    /// work for names the constructor loop has added; any other name throws KeyNotFoundException.
    /// </summary>
    public readonly Dictionary<string, ItemDrop> Items = new();
    public readonly GameObject Canvas;
    public readonly InventoryGui Gui;
    public Player Player;

    public Crafting()
    {
        ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        // Each tuple is the name, the maximum quality and the number of icon sprites. The sword is
        // the only item with quality 3 and two icons, which gives it both upgrades and a variant
        // to show.
        foreach ((string name, int quality, int icons) in new[] { ("Wood", 1, 1), ("Stone", 1, 1), ("Resin", 1, 1), ("Sword", 3, 2), ("Torch", 1, 1), ("Fuel", 1, 1) })
        {
            ItemDrop item = new GameObject(name).AddComponent<ItemDrop>();
            // The first icon sprite is named after the item and any later one gets " variant"
            // added, so the sprite name a card prints tells which icon it shows.
            item.m_itemData.m_shared = new() { m_name = name, m_maxStackSize = 50, m_maxQuality = quality,
                m_icons = Enumerable.Range(0, icons).Select(i => new Sprite { name = name + (i > 0 ? " variant" : "") }).ToArray() };
            db.m_items.Add(item.gameObject); Items[name] = item;
        }
        // The sword needs 4 wood plus 2 per level and 2 stone plus 1 per level. The last Need
        // argument is the per-level amount.
        db.m_recipes.Add(Recipe("Sword", 1, Need("Wood", 4, 2), Need("Stone", 2, 1)));
        // Torch yields 2 per craft, and its ingredients have no per-level cost.
        db.m_recipes.Add(Recipe("Torch", 2, Need("Wood", 1, 0), Need("Resin", 1, 0)));
        Recipe fuel = Recipe("Fuel", 1, Need("Wood", 5, 0), Need("Resin", 2, 0));
        // Marks the fuel recipe as needing only one ingredient, and gives the resin entry (index 1
        // of m_resources) an m_extraAmountOnlyOneIngredient of 1.
        fuel.m_requireOnlyOneIngredient = true; fuel.m_resources[1].m_extraAmountOnlyOneIngredient = 1;
        db.m_recipes.Add(fuel);
        // The components are added in the order given, each with its Awake run. Gui is read from
        // InventoryGui.instance only after this line, so it depends on this canvas carrying an
        // InventoryGui.
        Canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas), typeof(Hud), typeof(Minimap), typeof(InventoryGui));
        ((RectTransform)Canvas.transform).sizeDelta = new Vector2(1920, 1080);
        Gui = InventoryGui.instance;
        Player = NewPlayer("Ragnar");
    }

    Recipe Recipe(string item, int amount, params Piece.Requirement[] needs) =>
        new() { name = "Recipe_" + item, m_item = Items[item], m_amount = amount, m_resources = needs };

    Piece.Requirement Need(string item, int amount, int perLevel) => new() { m_resItem = Items[item], m_amount = amount, m_amountPerLevel = perLevel };

    /// <summary>A new local player carrying 20 wood, 3 stone, 6 resin and two swords of quality 1.</summary>
    public Player NewPlayer(string name)
    {
        // Also becomes Player.m_localPlayer, replacing any earlier local player. Play relies on
        // this to switch characters.
        Player = Player.m_localPlayer = new GameObject(name).AddComponent<Player>();
        // Inventory order is 0 wood, 1 stone, 2 resin, 3 sword, 4 sword with m_variant 1. Play
        // uses index 4 for the upgrade and removes index 2 to use up the resin.
        Carry("Wood", 20); Carry("Stone", 3); Carry("Resin", 6); Carry("Sword", 1); Carry("Sword", 1).m_variant = 1;
        return Player;
    }

    public ItemDrop.ItemData Carry(string item, int stack)
    {
        ItemDrop.ItemData data = Items[item].m_itemData.Clone();
        data.m_stack = stack;
        Player.GetInventory().GetAllItems().Add(data);
        return data;
    }

    /// <summary>The recipe list's row for a fresh craft, or for the upgrade of the given carried item.</summary>
    public GameObject Row(string item, ItemDrop.ItemData upgrade = null) =>
        Gui.m_availableRecipes.First(p => p.Recipe.name == "Recipe_" + item && p.ItemData == upgrade).InterfaceElement;

    /// <summary>
    /// Sends a middle-button click to the target through EventSystem.Click.
    /// </summary>
    public static void Middle(GameObject target) => EventSystem.Click(target, PointerEventData.InputButton.Middle);

    /// <summary>
    /// Null until a child named "PinRecipes" exists on the canvas.
    /// </summary>
    public Transform Overlay => Canvas.transform.Find("PinRecipes");

    /// <summary>Each card as text: the item with its craftable count, then each requirement as have/want.</summary>
    public List<string> Cards()
    {
        List<string> cards = new();
        // Overlay is tested on every pass, so an absent overlay gives an empty list instead of a
        // null dereference.
        for (int i = 0; Overlay && i < Overlay.childCount; i++)
        {
            Transform card = Overlay.GetChild(i);
            List<string> parts = new();
            for (int j = 0; j < card.childCount; j++)
            {
                Transform part = card.GetChild(j);
                // Children that are neither an InventoryElement nor carry a res_amount child, such
                // as a remove button, add nothing. An element reads like "Sword variant q2 [1]";
                // the quality shows only when its text object is active.
                if (part.GetComponent<InventoryElement>() is InventoryElement e)
                    parts.Add(e.m_icon.sprite.name + (e.m_quality.gameObject.activeSelf ? " q" + e.m_quality.text : "") + " [" + e.m_amount.text + "]");
                else if (part.Find("res_amount") is Transform amount)
                    parts.Add(part.Find("res_name").GetComponent<TMP_Text>().text + " " + amount.GetComponent<TMP_Text>().text +
                        (amount.GetComponent<TMP_Text>().color == Color.red ? " short" : ""));
            }
            // Parts of one card are joined with ", "; Print joins whole cards with " | ".
            cards.Add(string.Join(", ", parts));
        }
        return cards;
    }

    /// <summary>
    /// Prints "no cards" when the overlay is missing or empty.
    /// </summary>
    void Print(string title) => Console.WriteLine(title + ": " + (Cards().Count == 0 ? "no cards" : string.Join(" | ", Cards())));

    public static void Play(string config)
    {
        Host.Start(config);
        Crafting world = new();
        Host.Load();
        Console.WriteLine("== 002 Pin Recipes: cards ==");
        world.Gui.Show();
        // Run(0.1f) rounds 0.1 / 0.02 to 5 frames.
        Host.Run(0.1f);
        Middle(world.Row("Torch"));
        // Inventory index 4 is the variant-1 sword, so this pins the upgrade row for that carried
        // item rather than a fresh craft.
        Middle(world.Row("Sword", world.Player.GetInventory().GetAllItems()[4]));
        // Clicks the first requirement row of the recipe currently shown.
        Middle(world.Gui.m_recipeRequirementList[0]);
        Host.Run(0.1f);
        world.Print("Pinned a torch, a sword upgrade and 4 wood");
        // Removes the resin stack at index 2. The 0.3 s run that follows is 15 frames.
        world.Player.GetInventory().GetAllItems().RemoveAt(2);
        Host.Run(0.3f);
        world.Print("Resin used up");
        // Card 0 is taken to be the torch, the first thing pinned; its "RemovePin" child gets a
        // left click.
        EventSystem.Click(world.Overlay.GetChild(0).Find("RemovePin").gameObject, PointerEventData.InputButton.Left);
        Host.Run(0.1f);
        world.Print("Removed the torch");
        // Kept so the first character can be made local again later.
        Player first = world.Player;
        world.NewPlayer("Bjorn");
        Host.Run(0.1f);
        world.Print("Second character");
        // Sets only the static local player; world.Player still refers to the second character, so
        // Carry would still fill the second player's inventory.
        Player.m_localPlayer = first;
        Host.Run(0.1f);
        world.Print("First character again");
    }
}
