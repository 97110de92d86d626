// Stand-in for Valheim's InventoryGui, RecipeDataPair, UITooltip, ButtonTextColor and Localize (not the real game code): the inventory window, crafting and tooltips as plain UI data.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public struct RecipeDataPair
{
    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData) { Recipe = recipe; ItemData = itemData; }
    public Recipe Recipe { get; }
    public ItemDrop.ItemData ItemData { get; }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot, m_player, m_container, m_crafting;
    public Button m_takeAllButton, m_stackAllButton;
    public GameObject[] m_recipeRequirementList;
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public RecipeDataPair m_selectedRecipe;
    public int m_selectedVariant;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    public int m_craftVariant;
    public float m_craftTimer = -1f, m_craftDuration = 1f;

    internal static string L(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;

    static RectTransform Panel(string name, Transform parent, float w, float h, float x, float y)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(w, h);
        rect.localPosition = new Vector3(x, y, 0);
        return rect;
    }

    static TMP_Text Label(string name, Transform parent, float fontSize)
    {
        var text = Panel(name, parent, 100, 20, 0, 0).gameObject.AddComponent<TextMeshProUGUI>();
        text.fontSize = fontSize;
        return text;
    }

    // A row with "res_icon" (Image), "res_name" and "res_amount" (TMP_Text) and a UITooltip.
    internal static GameObject CreateRequirementRow(string name, Transform parent)
    {
        var row = Panel(name, parent, 60, 80, 0, 0).gameObject;
        row.AddComponent<UITooltip>();
        var icon = Panel("res_icon", row.transform, 40, 40, 0, 10).gameObject.AddComponent<Image>();
        icon.enabled = false;
        Label("res_name", row.transform, 14);
        Label("res_amount", row.transform, 16);
        return row;
    }

    Button CreateButton(string name, string key, float x)
    {
        var go = Panel(name, m_container, 150, 45, x, -180).gameObject;
        var image = go.AddComponent<Image>();
        var button = go.AddComponent<Button>();
        button.targetGraphic = image;
        go.AddComponent<ButtonTextColor>();
        var label = Label("Text", go.transform, 16);
        var localize = label.gameObject.AddComponent<Localize>();
        localize.m_key = key;
        localize.RefreshLocalization();
        return button;
    }

    // Builds the hidden window: player panel, container panel with Take All / Place Stacks, crafting panel with four requirement rows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_inventoryRoot = Panel("root", transform, 1200, 900, 0, 0);
        m_inventoryRoot.gameObject.SetActive(false);
        m_player = Panel("Player", m_inventoryRoot, 590, 300, 0, -250);
        m_container = Panel("Container", m_inventoryRoot, 590, 300, 0, 150);
        m_container.gameObject.SetActive(false);
        m_takeAllButton = CreateButton("TakeAll", "$inventory_takeall", -200);
        m_stackAllButton = CreateButton("StackAll", "$inventory_stackall", 215);
        m_crafting = Panel("Crafting", m_inventoryRoot, 500, 600, -600, 0);
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
            m_recipeRequirementList[i] = CreateRequirementRow("res" + i, m_crafting);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.gameObject.activeSelf;
    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_inventoryRoot.gameObject.SetActive(true);
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!IsVisible()) return;
        CloseContainer();
        m_craftTimer = -1f;
        m_inventoryRoot.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    // The host's recipe pick in the crafting list.
    public void SetSelectedRecipe(Recipe recipe, ItemDrop.ItemData upgradeItem = null)
    {
        m_selectedRecipe = new RecipeDataPair(recipe, upgradeItem);
        UpdateCraftingPanel();
    }

    public void UpdateCraftingPanel()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        var upgrade = m_selectedRecipe.ItemData;
        SetupRequirementList(upgrade != null ? upgrade.m_quality + 1 : 1, player, true, m_multiCrafting ? m_multiCraftAmount : 1);
    }

    void Update()
    {
        var player = Player.m_localPlayer;
        if (!IsVisible() || player == null) return;
        if (m_selectedRecipe.Recipe != null) UpdateCraftingPanel();
        if (m_craftTimer < 0f) return;
        m_craftTimer += Time.deltaTime;
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1f;
        DoCrafting(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        if (m_selectedRecipe.Recipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftVariant = m_selectedVariant;
        m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftCancelPressed() => m_craftTimer = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, quality, amount)) return;
        var recipe = m_craftRecipe;
        var made = m_craftUpgradeItem;
        if (made != null)
        {
            made.m_quality = quality;
            made.m_variant = m_craftVariant;
        }
        else
        {
            // The cloned item records no crafter in this stub; the game stores the crafting
            // player's ID and name on the items it crafts.
            made = recipe.m_item.m_itemData.Clone();
            made.m_stack = recipe.m_amount * amount;
            made.m_quality = quality;
            made.m_variant = m_craftVariant;
            made.m_worldLevel = Game.m_worldLevel;
            made.m_dropPrefab = recipe.m_item.gameObject;
            if (!player.GetInventory().AddItem(made))
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return;
            }
        }
        player.ConsumeResources(recipe.m_resources, quality, -1, amount);
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + made.m_shared.m_name, made.m_stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupRequirementList(int quality, Player player, bool allowedQuality, int amount)
    {
        var recipe = m_selectedRecipe.Recipe;
        int i = 0;
        if (recipe != null)
            foreach (var req in recipe.m_resources)
                if (i < m_recipeRequirementList.Length && SetupRequirement(m_recipeRequirementList[i].transform, req, player, true, quality, amount)) i++;
        for (; i < m_recipeRequirementList.Length; i++) HideRequirement(m_recipeRequirementList[i].transform);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        int need = req.m_resItem != null ? req.GetAmount(quality) * craftMultiplier : 0;
        if (need <= 0) return false;
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        // The icon is only enabled and tinted white here, with no sprite assigned; the game's
        // version shows the resource item's icon.
        var icon = elementRoot.Find("res_icon").GetComponent<Image>();
        icon.enabled = true;
        icon.color = Color.white;
        elementRoot.Find("res_name").GetComponent<TMP_Text>().text = L(name);
        var amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        amount.text = need.ToString();
        amount.color = player.GetInventory().CountItems(name) < need ? Color.red : Color.white;
        var tooltip = elementRoot.GetComponent<UITooltip>();
        if (tooltip != null) tooltip.m_text = name;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HideRequirement(Transform elementRoot)
    {
        elementRoot.Find("res_icon").GetComponent<Image>().enabled = false;
        elementRoot.Find("res_name").GetComponent<TMP_Text>().text = "";
        elementRoot.Find("res_amount").GetComponent<TMP_Text>().text = "";
        var tooltip = elementRoot.GetComponent<UITooltip>();
        if (tooltip != null) tooltip.m_text = "";
    }
}

public class UITooltip : MonoBehaviour
{
    // The one shared tooltip object: a child panel holding the text.
    public static GameObject m_tooltip;
    public static UITooltip m_current;
    public string m_text = "";
    public string m_topic = "";

    public void Set(string topic, string text) { m_topic = topic; m_text = text; }

    // Text shown by the shared tooltip, or null while it is hidden.
    public static string ShownText => m_tooltip != null && m_tooltip.activeSelf ? m_tooltip.GetComponentInChildren<TMP_Text>(true).text : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverStart(GameObject go)
    {
        if (string.IsNullOrEmpty(m_text) && string.IsNullOrEmpty(m_topic)) { HideTooltip(); return; }
        // This stub builds the shared tooltip as bare objects with no canvas or background image;
        // the game's UITooltip instantiates its tooltip prefab.
        if (m_tooltip == null)
        {
            m_tooltip = new GameObject("UITooltip", typeof(RectTransform));
            var panel = new GameObject("Bkg", typeof(RectTransform));
            panel.transform.SetParent(m_tooltip.transform, false);
            var text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(panel.transform, false);
            text.AddComponent<TextMeshProUGUI>();
        }
        m_current = this;
        m_tooltip.transform.position = go.transform.position;
        m_tooltip.SetActive(true);
        string body = InventoryGui.L(m_text);
        m_tooltip.GetComponentInChildren<TMP_Text>(true).text = string.IsNullOrEmpty(m_topic) ? body : InventoryGui.L(m_topic) + "\n" + body;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_current == this) HideTooltip();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HideTooltip()
    {
        if (m_tooltip != null) m_tooltip.SetActive(false);
        m_current = null;
    }
}

public class ButtonTextColor : MonoBehaviour
{
    public Color m_defaultColor = Color.white;
    public Color m_disabledColor = Color.grey;
    Button m_button;
    TMP_Text m_text;

    void Awake()
    {
        m_button = GetComponent<Button>();
        m_text = GetComponentInChildren<TMP_Text>(true);
    }

    void Update()
    {
        if (m_button != null && m_text != null) m_text.color = m_button.interactable ? m_defaultColor : m_disabledColor;
    }
}

public class Localize : MonoBehaviour
{
    public string m_key;

    void OnEnable() => RefreshLocalization();

    public void RefreshLocalization()
    {
        var text = GetComponent<TMP_Text>();
        if (text != null && !string.IsNullOrEmpty(m_key)) text.text = InventoryGui.L(m_key);
    }
}
