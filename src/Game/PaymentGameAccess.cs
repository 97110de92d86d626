/*
 * Gives typed read, write and call access to the non-public crafting and building members that
 * PatchContracts resolved at startup. Each accessor goes through Read, Write or Call, and those
 * route the member through Require. Require throws InvalidOperationException when the member is
 * still null because validation never ran or stopped early.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace LocalCraftFromStoragePrime
{
    internal static class PaymentGameAccess
    {
        internal static Recipe CraftRecipe(InventoryGui gui)=>
            Read<Recipe>(PatchContracts.CraftRecipeField,gui);
        internal static ItemDrop.ItemData CraftUpgradeItem(InventoryGui gui)=>
            Read<ItemDrop.ItemData>(PatchContracts.CraftUpgradeItemField,gui);
        /// <summary>
        /// The amount counts only while multi-crafting is on. With the flag false and an amount of
        /// 5 the result is 1; with the flag true it is 5.
        /// </summary>
        internal static int CraftQuantity(InventoryGui gui)=>
            Read<bool>(PatchContracts.MultiCraftingField,gui)
                ?Read<int>(PatchContracts.MultiCraftAmountField,gui):1;
        internal static int CraftVariant(InventoryGui gui)=>
            Read<int>(PatchContracts.CraftVariantField,gui);
        internal static GameObject PlacementGhost(Player player)=>
            Read<GameObject>(PatchContracts.PlacementGhostField,player);
        /// <summary>
        /// Returned as object because validation requires only some enum type, not a named one.
        /// </summary>
        internal static object PlacementStatus(Player player)=>
            Read<object>(PatchContracts.PlacementStatusField,player);
        internal static ItemDrop.ItemData RightItem(Player player)=>
            (ItemDrop.ItemData)Call(PatchContracts.GetRightItemMethod,player);
        internal static float BuildStamina(Player player)=>
            (float)Call(PatchContracts.GetBuildStaminaMethod,player);
        internal static float PlaceDurability(Player player,ItemDrop.ItemData tool)=>
            (float)Call(PatchContracts.GetPlaceDurabilityMethod,player,tool);
        internal static void SetLastToolUseTime(Player player,float time)=>
            Write(PatchContracts.LastToolUseTimeField,player,time);
        internal static int BuildRemoveDebt(Player player)=>
            Read<int>(PatchContracts.BuildRemoveDebtField,player);
        internal static void SetBuildRemoveDebt(Player player,int debt)=>
            Write(PatchContracts.BuildRemoveDebtField,player,debt);
        internal static void Craft(InventoryGui gui,Player player)=>
            Call(PatchContracts.DoCraftingMethod,gui,player);
        /// <summary>
        /// Calls the game's Changed with both flags false.
        /// </summary>
        internal static void NotifyInventoryChanged(Inventory inventory)=>
            Call(PatchContracts.InventoryChangedMethod,inventory,false,false);

        /// <summary>
        /// The cast unboxes value-type fields, so a stored type other than T throws
        /// InvalidCastException.
        /// </summary>
        private static T Read<T>(FieldInfo field,object instance)=>
            (T)Require(field).GetValue(instance);
        private static void Write(FieldInfo field,object instance,object value)=>
            Require(field).SetValue(instance,value);
        /// <summary>
        /// Arguments are passed in order to Invoke, and a void method yields null.
        /// </summary>
        private static object Call(MethodInfo method,object instance,params object[] args)=>
            Require(method).Invoke(instance,args);
        private static T Require<T>(T member)where T:MemberInfo=>
            member??throw new InvalidOperationException(
                "Payment member is not startup-validated.");
    }
}
