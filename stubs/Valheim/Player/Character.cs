// Stand-in for Valheim's Character, Humanoid, Skills, Attack, PlayerStatType and EffectList (not the real game code): stamina, skills, equipment, messages.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public bool m_dead, m_teleporting;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public virtual bool HaveStamina(float amount = 0) => m_stamina >= amount;
    public virtual void UseStamina(float stamina) => m_stamina = Mathf.Max(0f, m_stamina - stamina);
    public float GetStamina() => m_stamina;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1) { }
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : default;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = false)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;

    /// <summary>
    /// Only one slot is kept here, so any equipped item replaces m_rightItem, and
    /// triggerEquipEffects is ignored; the game's Humanoid has separate hand, armour and utility
    /// slots.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (m_rightItem == item) m_rightItem = null;
    }
}

public class Skills
{
    /// <summary>
    /// This enum has fewer members than the game's and numbers them in order, so their integer
    /// values do not match the game's.
    /// </summary>
    public enum SkillType { None, Swords, Axes, Pickaxes, WoodCutting, ElementalMagic, BloodMagic, Cooking, Crafting }
    public readonly Dictionary<SkillType, float> m_raised = new Dictionary<SkillType, float>();

    public void RaiseSkill(SkillType skill, float value = 1)
    {
        m_raised.TryGetValue(skill, out var v);
        m_raised[skill] = v + value;
    }
}

public enum PlayerStatType { RaiseSkillElementalMagicBuild, RaiseSkillElementalMagicUse }

public class Attack
{
    public float m_attackStamina = 20f;
}

public class EffectList
{
    public GameObject[] m_prefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1, int variant = -1, ZDOID? owner = null)
    {
        var made = new GameObject[m_prefabs.Length];
        for (int i = 0; i < made.Length; i++)
        {
            made[i] = Object.Instantiate(m_prefabs[i], basePos, baseRot);
            if (baseParent != null) made[i].transform.SetParent(baseParent, true);
        }
        return made;
    }
}
