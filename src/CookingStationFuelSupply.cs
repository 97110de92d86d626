/*
 * Supplies one fuel item to a cooking station's fire through the SupplyTarget hooks. CanReceive
 * requires the station's own fuel item to carry the configured shared name and the networked fuel
 * level to leave room for a whole unit. Pick takes a spare of that fuel from container sources.
 * Send fires the add-fuel RPC with no arguments, and the player sees a centered "added" message.
 */
using UnityEngine;

namespace LocalCraftFromStoragePrime
{
    /// <summary>One direct fuel add for a fire already known valid and below native maximum fuel.</summary>
    internal sealed class CookingStationFuelSupply : SupplyTarget
    {
        private readonly CookingStation _station;
        private readonly string _fuel;
        internal CookingStationFuelSupply(CookingStation station, string fuel) { _station = station; _fuel = fuel; }
        internal override Component Station { get { return _station; } }
        internal override string MissingMessage { get { return "$msg_donthaveany " + _fuel; } }
        internal override bool CanReceive()
        {
            if (_station == null || _station.m_fuelItem == null || _station.m_fuelItem.m_itemData?.m_shared?.m_name != _fuel) return false;
            ZNetView view = _station.GetComponent<ZNetView>();
            // Rejects when stored fuel exceeds m_maxFuel minus one. With a maximum of 10, a stored
            // 9 passes and 9.5 fails, so a full unit always fits; an invalid view also rejects.
            return view != null && view.IsValid() && !(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > _station.m_maxFuel - 1f);
        }
        internal override bool Carried(Inventory inventory) { return inventory.HaveItem(_fuel, true); }
        internal override ItemDrop.ItemData Pick(ContainerMaterialSource source, RuntimeSettings settings) { return Spare(source, _fuel, settings); }
        internal override void Send(ZNetView view, string prefab, bool cheated) { view.InvokeRPC("RPC_AddFuel"); }
        internal override void ShowFeedback(Player player, string name) { player.Message(MessageHud.MessageType.Center, "$msg_added " + name); }
    }
}
