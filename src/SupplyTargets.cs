/*
 * Models stations that can be supplied from storage: fuel for a fireplace, fuel for a smelter, and
 * ore for a smelter. Each target reports whether it has room, whether the player already carries a
 * suitable item, and picks a spare item from one container source. It also sends the network RPC
 * that adds the item and shows the matching feedback message. View finds the network view a Send
 * call needs.
 */
using UnityEngine;

namespace LocalCraftFromStoragePrime;

    internal abstract class SupplyTarget
    {
        internal abstract Component Station { get; }

        internal abstract string MissingMessage { get; }

        internal abstract bool CanReceive();

        internal abstract bool Carried(Inventory inventory);

        internal abstract ItemDrop.ItemData Pick(ContainerMaterialSource source, RuntimeSettings settings);

        internal abstract void Send(ZNetView view, string prefab, bool cheated);

        internal abstract void ShowFeedback(Player player, string name);

        /// <summary>
        /// Looks on the station's component first, then on its parents. It returns null when none
        /// is found or it isn't valid, so a Send call needs a non-null result.
        /// </summary>
        internal static ZNetView View(Component station)
        {
            var view = station.GetComponent<ZNetView>();
            if (view == null)
            {
                view = station.GetComponentInParent<ZNetView>();
            }

            if (view == null || !view.IsValid())
            {
                return null;
            }

            return view;
        }

        protected static ItemDrop.ItemData Spare(ContainerMaterialSource source, string name, RuntimeSettings settings)
        {
            // Shared by the targets so every pick goes through the source's settings-aware Pick
            // for the given item name.
            return source.Pick(name, settings);
        }
    }

    internal sealed class FireplaceSupply : SupplyTarget
    {
        private readonly Fireplace _station;
        private readonly string _fuel;

        internal FireplaceSupply(Fireplace station, string fuel)
        {
            _station = station;
            _fuel = fuel;
        }

        internal override Component Station
        {
            get { return _station; }
        }

        /// <summary>
        /// A localization token followed by the fuel name.
        /// </summary>
        internal override string MissingMessage
        {
            get { return "$msg_outof " + _fuel; }
        }

        internal override bool CanReceive()
        {
            return SupplyAction.CanReceive(_station);
        }

        internal override bool Carried(Inventory inventory)
        {
            return inventory.HaveItem(_fuel, true);
        }

        internal override ItemDrop.ItemData Pick(ContainerMaterialSource source, RuntimeSettings settings)
        {
            return Spare(source, _fuel, settings);
        }

        internal override void Send(ZNetView view, string prefab, bool cheated)
        {
            // The fuel RPC carries no arguments, so the prefab and cheated values are unused here.
            view.InvokeRPC("RPC_AddFuel");
        }

        internal override void ShowFeedback(Player player, string name)
        {
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_fireadding", name), 0, null, false);
        }
    }

    internal sealed class SmelterFuelSupply : SupplyTarget
    {
        private readonly Smelter _station;
        private readonly string _fuel;

        internal SmelterFuelSupply(Smelter station, string fuel)
        {
            _station = station;
            _fuel = fuel;
        }

        internal override Component Station
        {
            get { return _station; }
        }

        internal override string MissingMessage
        {
            get { return "$msg_donthaveany " + _fuel; }
        }

        internal override bool CanReceive()
        {
            // Room for fuel and room for ore are checked separately, so the same smelter can
            // accept one and refuse the other.
            return SupplyAction.SmelterFuelRoom(_station);
        }

        internal override bool Carried(Inventory inventory)
        {
            return inventory.HaveItem(_fuel, true);
        }

        internal override ItemDrop.ItemData Pick(ContainerMaterialSource source, RuntimeSettings settings)
        {
            return Spare(source, _fuel, settings);
        }

        internal override void Send(ZNetView view, string prefab, bool cheated)
        {
            view.InvokeRPC("RPC_AddFuel");
        }

        internal override void ShowFeedback(Player player, string name)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_added " + name, 0, null, false);
        }
    }

    internal sealed class SmelterOreSupply : SupplyTarget
    {
        private readonly Smelter _station;

        internal SmelterOreSupply(Smelter station)
        {
            _station = station;
        }

        internal override Component Station
        {
            get { return _station; }
        }

        internal override string MissingMessage
        {
            get { return "$msg_noprocessableitems"; }
        }

        internal override bool CanReceive()
        {
            return SupplyAction.SmelterOreRoom(_station);
        }

        internal override bool Carried(Inventory inventory)
        {
            return SupplyAction.CarriesOre(_station, inventory);
        }

        internal override ItemDrop.ItemData Pick(ContainerMaterialSource source, RuntimeSettings settings)
        {
            // Tries the station's conversions in order and skips those SupplyAction.Supplies
            // rejects. It returns the first spare item that has a drop prefab, or null when no
            // conversion yields one.
            foreach (var conversion in _station.m_conversion)
            {
                if (!SupplyAction.Supplies(conversion, settings))
                {
                    continue;
                }

                var item = Spare(source, conversion.m_from.m_itemData.m_shared.m_name, settings);
                if (item?.m_dropPrefab != null)
                {
                    return item;
                }
            }

            return null;
        }

        internal override void Send(ZNetView view, string prefab, bool cheated)
        {
            // Unlike fuel, the ore RPC carries the prefab name and the cheated flag.
            view.InvokeRPC("RPC_AddOre", prefab, cheated);
        }

        internal override void ShowFeedback(Player player, string name)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_added " + name, 0, null, false);
            // The added-ore time is written through a reflected field accessor, and only when that
            // accessor was resolved.
            if (PatchContracts.SmelterAddedOreTime != null)
            {
                PatchContracts.SmelterAddedOreTime(_station) = Time.time;
            }

            // The animation starts only when the station has a positive duration and the reflected
            // setter exists.
            if (_station.m_addOreAnimationDuration > 0f)
            {
                PatchContracts.SmelterSetAnimation?.Invoke(_station, true);
            }
        }
    }
