/*
 * Lets the player pin crafting recipes, or single requirement resources, from the crafting screen,
 * and draws the pins as cards above the quick slot bar with owned/needed counts and a craftable
 * total. Pins are saved per character as JSON in the player's custom data and reloaded whenever
 * the local player changes. Harmony postfixes and the overlay rebuild attach OnMiddle handlers to
 * recipe rows, requirement slots, the craft button and the recipe icon; those handlers feed Add or
 * AddResource. LateUpdate rebuilds the overlay when the GUI instance changes, rebuilds cards when
 * dirty, and otherwise refreshes counts every 0.2 s. Any exception in LateUpdate sets failed,
 * which stops further updates and adds.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PinRecipes;

[BepInPlugin(Id, "Pin Recipes", "0.1.2")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves both as the Harmony id and as the key in m_customData, so changing it leaves pins
    /// stored under the old key unread.
    /// </summary>
    public const string Id = "local.pinrecipes";
    /// <summary>
    /// Static so patch handlers can reach the plugin; OnDestroy nulls it and every handler checks
    /// it before calling in.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// Ordered oldest first: Add and AddResource append, and Trim removes from index 0.
    /// </summary>
    readonly List<Pin> pins = new();
    /// <summary>
    /// Built from pins whenever dirty is set; each card owns one child of root.
    /// </summary>
    readonly List<Card> cards = new();
    ConfigEntry<int> maxPins;
    Harmony harmony;
    /// <summary>
    /// The player whose pins are loaded; comparing it with Player.m_localPlayer triggers Load when
    /// the character changes, including a change to no player.
    /// </summary>
    Player owner;
    InventoryGui gui;
    RectTransform root;
    float nextRefresh;
    /// <summary>
    /// Starts true so the first frame with a player builds the cards.
    /// </summary>
    bool dirty = true;
    /// <summary>
    /// Once set, LateUpdate, Add and AddResource all return immediately for the rest of the
    /// session.
    /// </summary>
    bool failed;

    /// <summary>
    /// These read private InventoryGui fields; the entries they hold are read by property name
    /// through Property.
    /// </summary>
    static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    static readonly FieldInfo Selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    static readonly FieldInfo Variant = AccessTools.Field(typeof(InventoryGui), "m_selectedVariant");

    void Awake()
    {
        Instance = this;
        // A value of 0 makes Add and AddResource return without adding, and Trim then empties the
        // list.
        maxPins = Config.Bind("General", "MaxPins", 3, new ConfigDescription("Maximum number of pinned recipes or individual resources. New pins replace the oldest when full. Zero disables pins.", new AcceptableValueRange<int>(0, 30)));
        maxPins.SettingChanged += OnLimitChanged;
        harmony = new Harmony(Id);
        harmony.PatchAll(typeof(Plugin).Assembly);
    }

    void OnLimitChanged(object sender, EventArgs args)
    {
        // Trim runs before Save so the stored list matches the new limit.
        Trim(); Save(); dirty = true;
    }

    void Trim()
    {
        while (pins.Count > maxPins.Value) pins.RemoveAt(0);
    }

    void Save()
    {
        // Nothing is stored before a player is loaded; entries receives a copy of pins.
        if (owner)
            owner.m_customData[Id] = JsonUtility.ToJson(new SavedPins { entries = new(pins) });
    }

    void Load(Player player)
    {
        // Old cards are cleared first because they reference the previous player's Pin objects.
        ClearCards();
        pins.Clear(); owner = player;
        if (player && player.m_customData.TryGetValue(Id, out string value))
            try
            {
                SavedPins saved = JsonUtility.FromJson<SavedPins>(value);
                // A resource pin needs a name and a positive amount; a recipe pin needs no
                // resource, a recipe name, quality of at least 1 and a non-negative variant.
                // Anything else is dropped silently.
                if (saved?.entries != null)
                    foreach (Pin pin in saved.entries)
                        if (pin != null && (!string.IsNullOrEmpty(pin.resource) && pin.resourceAmount > 0 || string.IsNullOrEmpty(pin.resource) && !string.IsNullOrEmpty(pin.recipe) && pin.quality > 0 && pin.variant >= 0)) pins.Add(pin);
            }
            catch (Exception error) { Logger.LogWarning("Could not read saved pins: " + error.Message); }
        // The stored list may be longer than the current limit, so it is trimmed after loading.
        Trim(); dirty = true;
    }

    static T Property<T>(object pair, string name)
    {
        // GetProperty returns null for a missing name, so a missing property ends in an exception
        // rather than a default value.
        return (T)pair.GetType().GetProperty(name).GetValue(pair, null);
    }

    internal void Add(object pair, InventoryGui source)
    {
        if (failed || pair == null || !InventoryGui.IsVisible() || !Player.m_localPlayer || maxPins.Value == 0) return;
        // Pins are reloaded before adding so a new pin never lands in another character's list.
        if (owner != Player.m_localPlayer) Load(Player.m_localPlayer);
        Recipe recipe = Property<Recipe>(pair, "Recipe");
        ItemDrop.ItemData existing = Property<ItemDrop.ItemData>(pair, "ItemData");
        if (!recipe || !recipe.m_item) return;
        // A new craft targets quality 1; upgrading an owned quality 2 item targets 3. Pins past
        // the item's max quality are refused.
        int quality = existing == null ? 1 : existing.m_quality + 1;
        if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality) return;
        int variant = existing == null ? 0 : existing.m_variant;
        CraftingStation station = owner.GetCurrentCraftingStation();
        // Stored so CreateCard later shows only the requirements whose upgrader flag matches this
        // station.
        bool upgrader = station && station.m_upgrader;
        object selected = Selected.GetValue(source);
        // A new craft takes the GUI's selected variant only when this row is the selected recipe;
        // an upgrade keeps the owned item's variant.
        if (existing == null && Property<Recipe>(selected, "Recipe") == recipe) variant = (int)Variant.GetValue(source);
        // An identical recipe pin already present makes the call a no-op.
        foreach (Pin p in pins)
            if (string.IsNullOrEmpty(p.resource) && p.recipe == recipe.name && p.quality == quality && p.variant == variant && p.upgrade == (existing != null) && p.upgrader == upgrader) return;
        pins.Add(new Pin { recipe = recipe.name, quality = quality, variant = variant, upgrade = existing != null, upgrader = upgrader });
        Trim(); Save(); dirty = true;
    }

    void AddResource(Piece.Requirement requirement, int amount)
    {
        if (failed || requirement == null || !requirement.m_resItem || amount <= 0 || !InventoryGui.IsVisible() || !Player.m_localPlayer || maxPins.Value == 0) return;
        if (owner != Player.m_localPlayer) Load(Player.m_localPlayer);
        string id = requirement.m_resItem.name;
        // The same resource with a different amount becomes a separate pin.
        foreach (Pin p in pins) if (p.resource == id && p.resourceAmount == amount) return;
        // Quality 1 is the level CreateCard and Refresh pass to GetAmount for the requirement they
        // build from this pin.
        pins.Add(new Pin { resource = id, resourceAmount = amount, quality = 1 }); Trim(); Save(); dirty = true;
    }

    void Remove(Pin pin) { pins.Remove(pin); Save(); dirty = true; }

    void LateUpdate()
    {
        if (failed) return;
        try
        {
            // Switching to no player clears pins, so the following check hides the overlay.
            if (owner != Player.m_localPlayer) Load(Player.m_localPlayer);
            if (!owner || !InventoryGui.instance || !Hud.instance)
            {
                if (root) root.gameObject.SetActive(false);
                return;
            }
            // A new GUI instance or a destroyed root forces a full rebuild; old cards are cleared
            // before their parent is destroyed.
            if (gui != InventoryGui.instance || !root)
            {
                ClearCards(); if (root) Destroy(root.gameObject);
                gui = InventoryGui.instance;
                Canvas canvas = gui.m_playerGrid.GetComponentInParent<Canvas>();
                if (!canvas) return;
                root = NewRect("PinRecipes", canvas.rootCanvas.transform);
                Place(root, -24, 144, 0, 0);
                // Place set bottom-left anchors; these are overridden to bottom-right so cards
                // grow leftward from the right edge.
                root.anchorMin = root.anchorMax = root.pivot = new Vector2(1, 0);
                AttachSelected(gui.m_craftButton.gameObject);
                AttachSelected(gui.m_recipeIcon.gameObject);
                BindRows(gui);
                dirty = true;
            }
            // The overlay stays visible while the inventory is closed; only the remove buttons
            // depend on the inventory being open.
            root.gameObject.SetActive(!owner.IsDead() && Hud.instance.m_rootObject.activeInHierarchy && !Minimap.IsOpen());
            bool visible = InventoryGui.IsVisible();
            foreach (Card card in cards) card.remove.SetActive(visible);
            // Between rebuilds, counts are refreshed at most every 0.2 s of unscaled time, so a
            // paused game still updates.
            if (!dirty && Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + .2f;
            if (dirty)
            {
                ClearCards();
                // Returning here leaves dirty true, so the rebuild is retried next frame.
                if (!ObjectDB.instance || !Minimap.instance) return;
                // Pins whose prefab or recipe cannot be found get no card but stay in pins and in
                // the save.
                foreach (Pin pin in pins)
                    if (!string.IsNullOrEmpty(pin.resource))
                    {
                        GameObject prefab = ObjectDB.instance.GetItemPrefab(pin.resource);
                        ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                        if (item)
                            cards.Add(CreateCard(pin, null, item));
                    }
                    else
                    {
                        Recipe recipe = ObjectDB.instance.m_recipes.Find(r => r && r.name == pin.recipe);
                        if (recipe && recipe.m_item) cards.Add(CreateCard(pin, recipe));
                    }
                dirty = false;
            }
            RectTransform parent = (RectTransform)root.parent;
            // The native requirement slot width sets the card scale; grid spacing is the fallback
            // when layout has not run yet.
            float slotSize = ((RectTransform)gui.m_recipeRequirementList[0].transform).rect.width;
            if (slotSize <= 0) slotSize = gui.m_playerGrid.m_elementSpace;
            // These defaults remain in force when the quick slot bar cannot be measured.
            float bottom = 150, scale = 1;
            MatchQuickSlots(parent, slotSize, ref bottom, ref scale);
            root.localScale = Vector3.one * scale;
            root.anchoredPosition = new Vector2(-24, bottom - 6 * scale);
            // Width available for cards, in unscaled units, with 24 units of margin on each side.
            // With limit 500 and 200-wide cards: the first goes at x 0, then x becomes 216; the
            // second fits because 416 ≤ 500, and x becomes 432; the third would reach 632, so it
            // wraps to a new row 12 units above the tallest card.
            float limit = Mathf.Max(1, (parent.rect.width - 48) / scale); float x = 0, y = 0, row = 0;
            foreach (Card card in cards)
            {
                // The x > 0 test lets a card wider than the limit still take a row of its own
                // instead of wrapping forever.
                if (x > 0 && x + card.rect.sizeDelta.x > limit) { x = 0; y += row + 12; row = 0; }
                card.rect.pivot = new Vector2(1, 0);
                card.rect.anchoredPosition = new Vector2(-x, y);
                x += card.rect.sizeDelta.x + 16;
                row = Mathf.Max(row, card.rect.sizeDelta.y);
                card.remove.SetActive(visible);
                Refresh(card);
            }
            // Kept last among siblings so it draws over the other canvas content.
            root.SetAsLastSibling();
        }
        catch (Exception error)
        {
            failed = true;
            if (root) root.gameObject.SetActive(false);
            Logger.LogError("Pin Recipes disabled after a UI compatibility error: " + error);
        }
    }

    /// <summary>
    /// Measures the first hotkey slot in the parent's local space. bottom becomes its lower edge
    /// above the parent's bottom; scale is its height over the native slot size, so a 70-high slot
    /// against a 64 slot gives about 1.09.
    /// </summary>
    static void MatchQuickSlots(RectTransform parent, float slotSize, ref float bottom, ref float scale)
    {
        Transform bar = Hud.instance.m_rootObject.transform.Find("QuickSlotsHotkeyBar");
        if (!bar) return;
        HotkeyBar hotkeys = bar.GetComponent<HotkeyBar>();
        if (!hotkeys) return;
        IList slots = (IList)AccessTools.Field(typeof(HotkeyBar), "m_elements").GetValue(hotkeys);
        if (slots == null || slots.Count == 0) return;
        object element = slots[0];
        GameObject slot = (GameObject)AccessTools.Field(element.GetType(), "m_go").GetValue(element);
        if (!slot || slot.transform is not RectTransform rect) return;
        // GetWorldCorners returns bottom-left first and top-left second, so their y difference is
        // the slot height.
        Vector3[] corners = new Vector3[4]; rect.GetWorldCorners(corners);
        Vector3 low = parent.InverseTransformPoint(corners[0]), high = parent.InverseTransformPoint(corners[1]);
        // A zero height or size would give a zero or infinite scale, so the defaults are kept
        // instead.
        float height = high.y - low.y; if (height <= 0 || slotSize <= 0) return;
        bottom = low.y - parent.rect.yMin;
        scale = height / slotSize;
    }

    /// <summary>
    /// Reuses an existing component and replaces its handler, so repeated rebuilds do not stack
    /// callbacks; the selection is read when the handler fires, not now.
    /// </summary>
    void AttachSelected(GameObject target)
    {
        PinClick click = target.GetComponent<PinClick>();
        if (!click) click = target.AddComponent<PinClick>();
        click.OnMiddle = () => Add(Selected.GetValue(gui), gui);
    }

    /// <summary>
    /// Each visible recipe row gets a handler bound to its own list entry; this runs after every
    /// recipe list update and on each overlay rebuild.
    /// </summary>
    static void BindRows(InventoryGui source)
    {
        if (!Instance) return;
        foreach (object recipe in (IEnumerable)Available.GetValue(source))
        {
            GameObject row = Property<GameObject>(recipe, "InterfaceElement");
            if (!row) continue;
            PinClick click = row.GetComponent<PinClick>();
            if (!click) click = row.AddComponent<PinClick>();
            object captured = recipe;
            click.OnMiddle = () => { if (Instance) Instance.Add(captured, source); };
        }
    }

    /// <summary>
    /// Assembles one card from clones of native widgets: a background copied from a requirement
    /// slot, an item slot for recipe pins, one requirement slot per matching resource, and a red
    /// close button. Missing native parts throw, which LateUpdate turns into the failed state.
    /// </summary>
    Card CreateCard(Pin pin, Recipe recipe, ItemDrop resource = null)
    {
        Card card = new Card { pin = pin, recipe = recipe };
        card.rect = NewRect("PinnedRecipe", root);
        GameObject nativeSlot = gui.m_recipeRequirementList[0];
        Image background = nativeSlot.GetComponent<Image>();
        if (!background)
            foreach (Image image in nativeSlot.GetComponentsInChildren<Image>(true))
                if (image.transform.name != "res_icon" && image.sprite) { background = image; break; }
        if (!background) throw new InvalidOperationException("Native requirement slot has no background Image.");
        Image cardBackground = card.rect.gameObject.AddComponent<Image>();
        CopyImage(background, cardBackground); cardBackground.raycastTarget = false;
        float rowSize = ((RectTransform)nativeSlot.transform).rect.width;
        if (rowSize <= 0) rowSize = gui.m_playerGrid.m_elementSpace;
        float x = 6;
        if (resource == null)
        {
            GameObject clone = Instantiate(gui.m_playerGrid.m_elementPrefab, card.rect, false);
            // Kept inactive while edited so its scripts do not run on the half-built slot.
            clone.SetActive(false);
            InventoryElement element = clone.GetComponent<InventoryElement>();
            if (!element) throw new InvalidOperationException("Native inventory slot has no InventoryElement.");
            DisableInteraction(clone);
            // Every image except the icon is hidden, and the backdrop added below is placed first
            // so it draws behind the icon.
            foreach (Image image in clone.GetComponentsInChildren<Image>(true))
                if (image != element.m_icon) image.enabled = false;
            RectTransform backdrop = NewRect("SlotBackground", clone.transform);
            backdrop.anchorMin = Vector2.zero; backdrop.anchorMax = Vector2.one;
            backdrop.offsetMin = backdrop.offsetMax = Vector2.zero;
            Image backdropImage = backdrop.gameObject.AddComponent<Image>();
            CopyImage(background, backdropImage); backdropImage.raycastTarget = false;
            backdrop.SetAsFirstSibling();
            Hide(element.m_equiped); Hide(element.m_queued); Hide(element.m_noteleport); Hide(element.m_food); Hide(element.m_durability); Hide(element.m_dropFocus);
            if (element.m_selected) element.m_selected.SetActive(false);
            Transform binding = clone.transform.Find("binding"); if (binding) binding.gameObject.SetActive(false);
            ItemDrop.ItemData item = recipe.m_item.m_itemData.Clone();
            // A stored variant past the item's icon list is clamped; variant 3 with two icons
            // shows icon 1.
            item.m_variant = Mathf.Clamp(pin.variant, 0, item.m_shared.m_icons.Length - 1);
            element.m_icon.sprite = item.GetIcon(); element.m_icon.color = Color.white; element.m_icon.gameObject.SetActive(true);
            // The quality number appears only on upgrade pins.
            element.m_quality.text = pin.quality.ToString(); element.m_quality.gameObject.SetActive(pin.upgrade);
            // Filled by Refresh with the craftable count; resource pins never set card.amount, and
            // Refresh returns before using it for them.
            element.m_amount.text = ""; element.m_amount.gameObject.SetActive(true);
            card.amount = element.m_amount;
            RectTransform slot = (RectTransform)clone.transform;
            float originalSlot = slot.rect.width;
            if (originalSlot <= 0) originalSlot = gui.m_playerGrid.m_elementSpace;
            Place(slot, 6, 6, originalSlot, originalSlot);
            // Scales the native slot to the requirement row size; a native width of 70 with
            // rowSize 64 gives about 0.914.
            slot.localScale = Vector3.one * (rowSize / Mathf.Max(1, originalSlot));
            clone.SetActive(true);
            x += rowSize + 12;
        }
        // A resource pin gets a single requirement built from its item and stored amount.
        Piece.Requirement[] requirements = resource == null ? recipe.m_resources : new[] { new Piece.Requirement { m_resItem = resource, m_amount = pin.resourceAmount } };
        foreach (Piece.Requirement req in requirements)
        {
            // Skips requirements with no item, with a zero amount at the pin's quality, or for the
            // other kind of station.
            if (!req.m_resItem || req.GetAmount(pin.quality) <= 0 || req.m_upgraderResource != pin.upgrader) continue;
            GameObject row = Instantiate(nativeSlot, card.rect, false);
            row.SetActive(false); DisableInteraction(row); Place((RectTransform)row.transform, x, 6, rowSize, rowSize);
            Image icon = row.transform.Find("res_icon").GetComponent<Image>();
            TMP_Text name = row.transform.Find("res_name").GetComponent<TMP_Text>();
            TMP_Text amount = row.transform.Find("res_amount").GetComponent<TMP_Text>();
            icon.sprite = req.m_resItem.m_itemData.GetIcon(); icon.color = Color.white;
            name.text = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name); name.color = Color.white;
            icon.gameObject.SetActive(true); name.gameObject.SetActive(true); amount.gameObject.SetActive(true);
            row.SetActive(true);
            card.resources.Add(new ResourceSlot { requirement = req, amount = amount }); x += rowSize + 4;
        }
        // Drops the last 4-unit gap and adds 6 of right padding; 6 units pad each side vertically.
        // A recipe pin with two resources and rowSize 64 gives x 218, so width 220 and height 76.
        Place(card.rect, 0, 0, x - 4 + 6, rowSize + 12);
        Transform checkedIcon = Minimap.instance.m_pinPrefab.transform.Find("Checked");
        if (!checkedIcon) throw new InvalidOperationException("Native map pin has no Checked icon.");
        RectTransform close = NewRect("RemovePin", card.rect); Image closeIcon = close.gameObject.AddComponent<Image>();
        CopyImage(checkedIcon.GetComponent<Image>(), closeIcon); closeIcon.color = Color.red; closeIcon.raycastTarget = true;
        close.anchorMin = close.anchorMax = new Vector2(0, 1); close.pivot = new Vector2(.5f, .5f);
        // Anchored to the top-left corner with a centered pivot, so the 28×28 button straddles the
        // card's corner.
        close.anchoredPosition = Vector2.zero; close.sizeDelta = new Vector2(28, 28);
        Button button = close.gameObject.AddComponent<Button>();
        button.targetGraphic = closeIcon; button.transition = Selectable.Transition.None; button.navigation = new Navigation { mode = Navigation.Mode.None };
        // Removes the exact Pin object this card was built from.
        button.onClick.AddListener(() => Remove(pin));
        card.remove = close.gameObject;
        return card;
    }

    /// <summary>
    /// Shows have/want on each requirement, red when short, and sums the wants per item name, since
    /// a recipe can list one item twice. For recipe pins it then works out how many items the owned
    /// materials allow.
    /// </summary>
    void Refresh(Card card)
    {
        Inventory inventory = owner.GetInventory();
        Dictionary<string, int> needs = new();
        foreach (ResourceSlot slot in card.resources)
        {
            string item = slot.requirement.m_resItem.m_itemData.m_shared.m_name;
            int want = slot.requirement.GetAmount(card.pin.quality);
            int have = inventory.CountItems(item);
            slot.amount.text = have + "/" + want;
            slot.amount.color = have >= want ? Color.white : Color.red;
            needs.TryGetValue(item, out int current); needs[item] = current + want;
        }
        if (!string.IsNullOrEmpty(card.pin.resource)) return;
        // int.MaxValue seeds the minimum below; with no requirements the result is 0.
        long possible = needs.Count == 0 ? 0 : int.MaxValue;
        // With only-one-ingredient recipes, each distinct ingredient counts on its own, with owned
        // stacks grouped by quality. Only stacks from the current world level or above count.
        // Example: amount 2, multiplier 1, extra 0, want 5, and 10 carried at quality 3 give
        // perBatch 2 + ceil(2·2·1) = 6, so 2 batches make 12.
        if (card.recipe.m_requireOnlyOneIngredient)
        {
            possible = 0; HashSet<string> counted = new();
            foreach (ResourceSlot slot in card.resources)
            {
                string item = slot.requirement.m_resItem.m_itemData.m_shared.m_name;
                if (!counted.Add(item)) continue;
                int want = slot.requirement.GetAmount(card.pin.quality);
                Dictionary<int, int> byQuality = new(); 
                foreach (ItemDrop.ItemData carried in inventory.GetAllItems())
                    if (carried.m_shared.m_name == item && carried.m_worldLevel >= Game.m_worldLevel)
                    {
                        byQuality.TryGetValue(carried.m_quality, out int total); byQuality[carried.m_quality] = total + carried.m_stack;
                    }
                foreach (KeyValuePair<int, int> quality in byQuality)
                {
                    int perBatch = card.pin.upgrade ? 1 : card.recipe.m_amount + Mathf.CeilToInt((quality.Key - 1) * card.recipe.m_amount * card.recipe.m_qualityResultAmountMultiplier) + slot.requirement.m_extraAmountOnlyOneIngredient;
                    possible += (long)(quality.Value / want) * perBatch;
                }
            }
        }
        else
        {
            // The scarcest ingredient limits the batches: 25 of 10 wood and 9 of 4 stone allow
            // min(2, 2) = 2, which is then multiplied by the recipe's yield for new crafts.
            foreach (KeyValuePair<string, int> need in needs) possible = Math.Min(possible, (long)inventory.CountItems(need.Key) / need.Value);
            if (!card.pin.upgrade) possible *= card.recipe.m_amount;
        }
        // Upgrades are also capped by the number of owned item entries one quality below the
        // target; stack sizes are not summed.
        if (card.pin.upgrade)
        {
            int existing = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item.m_shared.m_name == card.recipe.m_item.m_itemData.m_shared.m_name && item.m_quality == card.pin.quality - 1) existing++;
            possible = Math.Min(possible, existing);
        }
        // Left blank for zero or one.
        card.amount.text = possible > 1 ? possible.ToString() : "";
        card.amount.color = Color.white;
    }

    static RectTransform NewRect(string name, Transform parent)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        // worldPositionStays false keeps the new rect's local values instead of compensating for
        // the parent's transform.
        rect.SetParent(parent, false); return rect;
    }

    static void Hide(Component component)
    {
        if (component) component.gameObject.SetActive(false);
    }

    /// <summary>
    /// Anchors and pivot at bottom-left so x and y are offsets from the parent's bottom-left; scale
    /// and rotation are reset, so callers apply any scale afterwards.
    /// </summary>
    static void Place(RectTransform rect, float x, float y, float width, float height)
    {
        rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
        rect.localScale = Vector3.one; rect.localRotation = Quaternion.identity;
    }

    static void CopyImage(Image source, Image target)
    {
        target.sprite = source.sprite; target.type = source.type; target.color = source.color;
        target.material = source.material; target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
    }

    /// <summary>
    /// Clones keep drawing but none of their other scripts run, and none of their graphics receive
    /// raycasts.
    /// </summary>
    static void DisableInteraction(GameObject clone)
    {
        foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour is not Graphic && behaviour is not BaseMeshEffect) behaviour.enabled = false;
        foreach (Graphic graphic in clone.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
    }

    void ClearCards()
    {
        // Every child of root is destroyed, including anything that is not a card. Children are
        // deactivated first because Destroy only takes effect at the end of the frame.
        if (root)
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                GameObject child = root.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }
        cards.Clear();
    }

    /// <summary>
    /// Unpatches and clears Instance so any handlers left on GUI objects do nothing afterwards.
    /// </summary>
    void OnDestroy()
    {
        maxPins.SettingChanged -= OnLimitChanged;
        if (harmony != null) harmony.UnpatchSelf();
        if (root) Destroy(root.gameObject);
        Instance = null;
    }

    /// <summary>
    /// Fields stay public for JsonUtility. Resource pins use resource and resourceAmount with
    /// recipe empty; recipe pins use the other fields.
    /// </summary>
    [Serializable]
    public sealed class Pin
    {
        public string recipe;
        public int quality, variant;
        public bool upgrade, upgrader;
        public string resource;
        public int resourceAmount;
    }

    [Serializable]
    public sealed class SavedPins { public List<Pin> entries = new(); }

    sealed class ResourceSlot
    {
        public Piece.Requirement requirement;
        public TMP_Text amount;
    }

    sealed class Card
    {
        public Pin pin;
        public Recipe recipe;
        public RectTransform rect;
        public TMP_Text amount;
        public GameObject remove;
        public readonly List<ResourceSlot> resources = new();
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    static class RecipesChanged
    {
        /// <summary>
        /// Recipe rows are recreated by this method, so handlers are rebound after it runs.
        /// </summary>
        static void Postfix(InventoryGui __instance)
        {
            BindRows(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    static class RequirementChanged
    {
        /// <summary>
        /// Acts only on slots in the GUI's own requirement list. The handler is cleared first so a
        /// slot that now shows nothing keeps no stale pin target. The pinned amount is the
        /// per-quality amount times the craft multiplier, so 5 × 3 pins 15. Raycasts are enabled on
        /// the slot graphic before the handler is attached.
        /// </summary>
        static void Postfix(Transform elementRoot, Piece.Requirement req, int quality, int craftMultiplier, bool __result)
        {
            InventoryGui gui = InventoryGui.instance;
            if (!Instance || !gui || Array.IndexOf(gui.m_recipeRequirementList, elementRoot.gameObject) < 0) return;
            PinClick click = elementRoot.GetComponent<PinClick>();
            if (!click) click = elementRoot.gameObject.AddComponent<PinClick>();
            click.OnMiddle = null;
            if (!__result || req == null || !req.m_resItem) return;
            int amount = req.GetAmount(quality) * craftMultiplier;
            if (amount <= 0) return;
            Graphic graphic = elementRoot.GetComponent<Graphic>();
            if (graphic) graphic.raycastTarget = true;
            click.OnMiddle = () => { if (Instance) Instance.AddResource(req, amount); };
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "HideRequirement")]
    static class RequirementHidden
    {
        /// <summary>
        /// A hidden requirement slot loses its handler.
        /// </summary>
        static void Postfix(Transform elementRoot)
        {
            PinClick click = elementRoot.GetComponent<PinClick>();
            if (click) click.OnMiddle = null;
        }
    }
}
