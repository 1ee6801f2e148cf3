// Stand-in for the game's crafting window and HUD: the inventory GUI with its recipe list,
// requirement slots, craft button and recipe icon, and the HUD's quick slot bar. Each builds the
// child objects that the plug-ins look up by name. Not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70;
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon, m_equiped, m_queued, m_noteleport, m_food, m_durability, m_dropFocus;
    public TMP_Text m_amount, m_quality;
    public GameObject m_selected;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public readonly struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, GameObject element) { Recipe = recipe; ItemData = item; InterfaceElement = element; }
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
    }

    public InventoryGrid m_playerGrid;
    public Button m_craftButton;
    public Image m_recipeIcon;
    public GameObject[] m_recipeRequirementList = new GameObject[4];
    public RectTransform m_recipeListRoot;
    public int m_multiCraftAmount = 1;
    public List<RecipeDataPair> m_availableRecipes = new();
    public RecipeDataPair m_selectedRecipe;
    public int m_selectedVariant;
    bool visible;

    /// <summary>Adds a child with a RectTransform of the given size and a component of type T.</summary>
    internal static T Child<T>(string name, Transform parent, float size = 64) where T : Component
    {
        RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform), typeof(T)).transform;
        rect.SetParent(parent, false); rect.sizeDelta = new Vector2(size, size);
        return rect.GetComponent<T>();
    }

    void Awake()
    {
        instance = this;
        m_playerGrid = Child<InventoryGrid>("PlayerGrid", transform, 560);
        InventoryElement e = Child<InventoryElement>("InventoryElement", m_playerGrid.transform);
        e.gameObject.AddComponent<Image>(); e.gameObject.SetActive(false);
        m_playerGrid.m_elementPrefab = e.gameObject;
        e.m_icon = Child<Image>("icon", e.transform); e.m_amount = Child<TMP_Text>("amount", e.transform);
        e.m_quality = Child<TMP_Text>("quality", e.transform); e.m_equiped = Child<Image>("equiped", e.transform);
        e.m_queued = Child<Image>("queued", e.transform); e.m_noteleport = Child<Image>("noteleport", e.transform);
        e.m_food = Child<Image>("food", e.transform); e.m_durability = Child<Image>("durability", e.transform);
        e.m_dropFocus = Child<Image>("dropFocus", e.transform); e.m_selected = Child<Image>("selected", e.transform).gameObject;
        Child<TMP_Text>("binding", e.transform);
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            Image slot = Child<Image>("Requirement" + i, transform);
            slot.sprite = new Sprite();
            Child<Image>("res_icon", slot.transform, 32); Child<TMP_Text>("res_name", slot.transform); Child<TMP_Text>("res_amount", slot.transform);
            m_recipeRequirementList[i] = slot.gameObject;
        }
        m_craftButton = Child<Button>("CraftButton", transform);
        m_recipeIcon = Child<Image>("RecipeIcon", transform);
        m_recipeListRoot = Child<RectTransform>("RecipeList", transform);
    }

    public static bool IsVisible() => instance && instance.visible;

    /// <summary>Opens the inventory: the recipe list is filled and its first recipe selected.</summary>
    public void Show()
    {
        visible = true;
        UpdateRecipeList();
        if (m_availableRecipes.Count > 0) SetRecipe(0, 0);
    }

    public void Hide() => visible = false;

    /// <summary>Lists a fresh craft of each known recipe, and an upgrade of each carried item it makes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList()
    {
        foreach (RecipeDataPair pair in m_availableRecipes) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        // Every recipe in ObjectDB is listed here, whether or not the player knows it and whatever
        // station is in use; the game lists only known recipes that the current crafting station
        // can make.
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            m_availableRecipes.Add(new RecipeDataPair(recipe, null, Child<Image>(recipe.name, m_recipeListRoot).gameObject));
            foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems())
                if (item.m_shared == recipe.m_item.m_itemData.m_shared && item.m_quality < item.m_shared.m_maxQuality)
                    m_availableRecipes.Add(new RecipeDataPair(recipe, item, Child<Image>(recipe.name, m_recipeListRoot).gameObject));
        }
    }

    /// <summary>Selects a recipe: each requirement slot in use is set up, the rest hidden.</summary>
    public void SetRecipe(int index, int variant)
    {
        m_selectedRecipe = m_availableRecipes[index]; m_selectedVariant = variant;
        int quality = m_selectedRecipe.ItemData == null ? 1 : m_selectedRecipe.ItemData.m_quality + 1;
        Piece.Requirement[] requirements = m_selectedRecipe.Recipe.m_resources;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
            if (i < requirements.Length) SetupRequirement(m_recipeRequirementList[i].transform, requirements[i], Player.m_localPlayer, true, quality, m_multiCraftAmount);
            else HideRequirement(m_recipeRequirementList[i].transform);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        // The player and craft arguments are ignored: the amount is shown alone, without checking
        // the inventory, whereas the game compares it with what the player carries and marks a
        // shortfall in red.
        int amount = req.GetAmount(quality) * craftMultiplier;
        bool shown = req.m_resItem && amount > 0;
        for (int i = 0; i < elementRoot.childCount; i++) elementRoot.GetChild(i).gameObject.SetActive(shown);
        if (!shown) return false;
        elementRoot.Find("res_icon").GetComponent<Image>().sprite = req.m_resItem.m_itemData.GetIcon();
        elementRoot.Find("res_name").GetComponent<TMP_Text>().text = req.m_resItem.m_itemData.m_shared.m_name;
        elementRoot.Find("res_amount").GetComponent<TMP_Text>().text = amount.ToString();
        return true;
    }

    /// <summary>Hides the slot's icon, name and amount; the slot itself stays.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideRequirement(Transform elementRoot)
    {
        for (int i = 0; i < elementRoot.childCount; i++) elementRoot.GetChild(i).gameObject.SetActive(false);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;

    /// <summary>Fills its parent; the quick slot bar sits at (40, 20) from the bottom left, scaled 1.2.</summary>
    void Awake()
    {
        instance = this;
        RectTransform root = InventoryGui.Child<RectTransform>("hudroot", transform, 0);
        root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
        m_rootObject = root.gameObject;
        HotkeyBar bar = InventoryGui.Child<HotkeyBar>("QuickSlotsHotkeyBar", root);
        RectTransform barRect = (RectTransform)bar.transform;
        barRect.anchorMin = barRect.anchorMax = barRect.pivot = Vector2.zero;
        barRect.anchoredPosition = new Vector2(40, 20); barRect.localScale = new Vector3(1.2f, 1.2f, 1);
        for (int i = 0; i < 3; i++)
        {
            RectTransform slot = InventoryGui.Child<RectTransform>("slot" + i, barRect, 70);
            slot.anchorMin = slot.anchorMax = slot.pivot = Vector2.zero; slot.anchoredPosition = new Vector2(i * 74, 0);
            bar.m_elements.Add(new HotkeyBar.ElementData { m_go = slot.gameObject });
        }
    }
}

public class HotkeyBar : MonoBehaviour
{
    public class ElementData { public GameObject m_go; }
    internal List<ElementData> m_elements = new();
}
