// Stand-in for the game's own classes that the plug-ins use: items, inventories, chests, players,
// crafting and the item database. Written from the plug-ins' calls; not the game. Methods that the
// plug-ins patch are never inlined, so that every caller reaches the patch.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icons[m_variant];

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public Sprite[] m_icons = { new Sprite() };
        }
    }
}

public class Inventory
{
    readonly int slots;
    readonly List<ItemDrop.ItemData> items = new();
    public Inventory(int width, int height) { slots = width * height; }
    public List<ItemDrop.ItemData> GetAllItems() => items;
    public bool HaveEmptySlot() => items.Count < slots;
    public int CountItems(string name) => items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public Inventory m_inventory;
    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name;
        // The empty marker stays a raw $ token here, since nothing goes through Localization; the
        // game localizes the hover text it builds.
        if (m_inventory != null && m_inventory.GetAllItems().Count == 0) text += " ( $piece_container_empty )";
        return text + "\n[E] Open";
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    static readonly List<Player> players = new();
    public Dictionary<string, string> m_customData = new();
    public Inventory m_inventory = new(8, 4);
    public CraftingStation m_currentStation;
    public Ship m_ship;
    public float m_health = 100, m_maxHealth = 100, m_bodyArmor;
    public long m_playerID;

    void Awake() => players.Add(this);
    void OnDestroy() => players.Remove(this);
    public static List<Player> GetAllPlayers() => players;
    public Inventory GetInventory() => m_inventory;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool IsDead() => m_health <= 0;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public float GetBodyArmor() => m_bodyArmor;
    public Vector3 GetHeadPoint() => transform.position + new Vector3(0, 1.8f, 0);
    public long GetPlayerID() => m_playerID;
    public ZDOID GetZDOID() => new(m_playerID, 1);
}

public class CraftingStation : MonoBehaviour { public bool m_upgrader; }

public class Recipe : Object
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = { };
    public int m_amount = 1;
    public bool m_requireOnlyOneIngredient;
    public float m_qualityResultAmountMultiplier = 1;
}

public class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1, m_extraAmountOnlyOneIngredient;
        public bool m_upgraderResource;
        /// <summary>A craft (quality 1) takes m_amount; an upgrade to quality q takes (q - 1) levels' worth.</summary>
        public int GetAmount(int quality) => quality <= 1 ? m_amount : (quality - 1) * m_amountPerLevel;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public class Localization
{
    public static Localization instance = new();
    /// <summary>
    /// Returns the text unchanged, $ tokens included, whereas the game's Localize replaces each $
    /// token with its translation.
    /// </summary>
    public string Localize(string text) => text;
}

public static class Game
{
    public static int m_worldLevel;
}
