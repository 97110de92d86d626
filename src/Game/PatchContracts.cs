/*
 * Checks at startup that the game members this plugin depends on still exist with the expected
 * signatures and types, and caches them as reflection handles and typed delegates for other code.
 * TryValidate runs the checks in stages: methods first, then field groups, then helper methods. It
 * returns false with a short reason at the first mismatch and turns any thrown exception into a
 * reason as well. PaymentGameAccess reads these properties and relies on a successful run having
 * filled them; they stay null until assigned. The two smelter accessors are optional and may still
 * be null after success.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LocalCraftFromStoragePrime
{
    internal static class PatchContracts
    {
        /// <summary>
        /// Stored only after its type is confirmed as bool.
        /// </summary>
        internal static FieldInfo ContainerInUseField{get;private set;}
        internal static FieldInfo CraftRecipeField{get;private set;}
        internal static FieldInfo CraftUpgradeItemField{get;private set;}
        internal static FieldInfo MultiCraftingField{get;private set;}
        internal static FieldInfo MultiCraftAmountField{get;private set;}
        internal static FieldInfo CraftVariantField{get;private set;}
        internal static FieldInfo PlacementGhostField{get;private set;}
        internal static FieldInfo PlacementStatusField{get;private set;}
        internal static FieldInfo LastToolUseTimeField{get;private set;}
        internal static FieldInfo BuildRemoveDebtField{get;private set;}
        internal static FieldInfo SelectedRecipeField{get;private set;}
        /// <summary>
        /// Getter of Recipe declared on the type of the selected-recipe field, not on InventoryGui
        /// itself.
        /// </summary>
        internal static PropertyInfo SelectedRecipeProperty{get;private set;}
        internal static FieldInfo ContainerViewField{get;private set;}
        internal static FieldInfo OpenContainerField{get;private set;}
        /// <summary>
        /// Confirmed to hold an ItemDrop.ItemData before it is stored.
        /// </summary>
        internal static FieldInfo DragItemField{get;private set;}
        internal static MethodInfo LoadContainerMethod{get;private set;}
        internal static MethodInfo SaveContainerMethod{get;private set;}
        internal static MethodInfo CheckAccessMethod{get;private set;}
        /// <summary>
        /// These are open instance delegates: the first argument is the container the method runs
        /// on, so calls skip reflection invoke.
        /// </summary>
        internal static Func<Container,bool> LoadContainer{get;private set;}
        internal static Action<Container> SaveContainer{get;private set;}
        /// <summary>
        /// Takes the container first, then the long argument that Container.CheckAccess expects.
        /// </summary>
        internal static Func<Container,long,bool> CheckAccess{get;private set;}
        internal static FieldInfo BuildPieceIconField{get;private set;}
        internal static FieldInfo BuildPieceButtonsField{get;private set;}
        internal static FieldInfo BuildSpecialPieceButtonField{get;private set;}
        internal static MethodInfo DoCraftingMethod{get;private set;}
        internal static MethodInfo GetRightItemMethod{get;private set;}
        internal static MethodInfo GetBuildStaminaMethod{get;private set;}
        internal static MethodInfo GetPlaceDurabilityMethod{get;private set;}
        /// <summary>
        /// Bound to the Changed(bool,bool) overload only.
        /// </summary>
        internal static MethodInfo InventoryChangedMethod{get;private set;}

        // Cached reference avoids reflection on every furnace progress pulse.
        internal static HarmonyLib.AccessTools.FieldRef<Smelter,float>
            SmelterAddedOreTime{get;private set;}
        /// <summary>
        /// Null when SetAnimation(bool) is missing or does not return void; validation still
        /// succeeds then, so callers must test for null.
        /// </summary>
        internal static Action<Smelter,bool> SmelterSetAnimation
        {get;private set;}

        /// <summary>
        /// Returns true only after every required stage passes. failure is empty on success and
        /// holds a short reason otherwise. Exceptions from lookups or delegate creation are caught
        /// and reported through failure instead of propagating.
        /// </summary>
        internal static bool TryValidate(out string failure)
        {
            failure=string.Empty;
            try
            {
                // Each entry gives the declaring type, method name, return type and exact
                // parameter types. Overloads, such as the two HaveRequirements and the two
                // InvokeRPC forms, are checked separately. The chain stops at the first mismatch,
                // and this block only checks; nothing from it is stored.
                if(!RequireMethod(typeof(Container),"Awake",typeof(void))
                    ||!RequireMethod(typeof(Player),"HaveRequirementItems",
                        typeof(bool),typeof(Recipe),typeof(bool),typeof(int),typeof(int))
                    ||!RequireMethod(typeof(Player),"HaveRequirements",
                        typeof(bool),typeof(Recipe),typeof(bool),typeof(int),typeof(int))
                    ||!RequireMethod(typeof(InventoryGui),"SetupRequirement",
                        typeof(bool),typeof(Transform),typeof(Piece.Requirement),
                        typeof(Player),typeof(bool),typeof(int),typeof(int))
                    ||!RequireMethod(typeof(InventoryGui),"SetupRequirementList",
                        typeof(void),typeof(int),typeof(Player),typeof(bool),typeof(int))
                    ||!RequireMethod(typeof(InventoryGui),"HideRequirement",
                        typeof(void),typeof(Transform))
                    ||!RequireMethod(typeof(InventoryGui),"Awake",typeof(void))
                    ||!RequireMethod(typeof(UITooltip),"OnHoverStart",
                        typeof(void),typeof(GameObject))
                    ||!RequireMethod(typeof(UITooltip),"OnPointerExit",
                        typeof(void),typeof(PointerEventData))
                    ||!RequireMethod(typeof(UITooltip),"HideTooltip",typeof(void))
                    ||!RequireMethod(typeof(InventoryGui),"DoCrafting",typeof(void),typeof(Player))
                    ||!RequireMethod(typeof(Player),"HaveRequirements",typeof(bool),
                        typeof(Piece),typeof(Player.RequirementMode))
                    ||!RequireMethod(typeof(Player),"UpdatePlacement",typeof(void),
                        typeof(bool),typeof(float))
                    ||!RequireMethod(typeof(Hud),"SetupPieceInfo",typeof(void),typeof(Piece))
                    ||!RequireMethod(typeof(BuildUiPieceButton),"UpdateRequirements",typeof(void))
                    ||!RequireMethod(typeof(BuildUi),"UpdatePieceButtons",typeof(void))
                    ||!RequireMethod(typeof(BuildUi),"Update",typeof(void))
                    ||!RequireMethod(typeof(Hud),"UpdatePieceBuildStatus",typeof(void),
                        typeof(List<Piece>),typeof(Player))
                    ||!RequireMethod(typeof(Hud),"UpdatePieceBuildStatusAll",typeof(void),
                        typeof(List<Piece>),typeof(Player))
                    ||!RequireMethod(typeof(Inventory),"CountItems",typeof(int),
                        typeof(string),typeof(int),typeof(bool))
                    ||!RequireMethod(typeof(Inventory),"HaveItem",typeof(bool),
                        typeof(string),typeof(bool))
                    ||!RequireMethod(typeof(Player),"ConsumeResources",typeof(void),
                        typeof(Piece.Requirement[]),typeof(int),typeof(int),typeof(int))
                    ||!RequireMethod(typeof(Container),"Load",typeof(bool))
                    ||!RequireMethod(typeof(Container),"Save",typeof(void))
                    ||!RequireMethod(typeof(Container),"CheckAccess",typeof(bool),typeof(long))
                    ||!RequireMethod(typeof(Container),"RPC_RequestOpen",typeof(void),
                        typeof(long),typeof(long))
                    ||!RequireMethod(typeof(Container),"RPC_OpenResponse",typeof(void),
                        typeof(long),typeof(bool))
                    ||!RequireMethod(typeof(Container),"SetInUse",typeof(void),typeof(bool))
                    ||!RequireMethod(typeof(ZNetView),"InvokeRPC",typeof(void),
                        typeof(long),typeof(string),typeof(object[]))
                    ||!RequireMethod(typeof(ZNetView),"InvokeRPC",typeof(void),
                        typeof(string),typeof(object[]))
                    ||!RequireMethod(typeof(InventoryGui),"OnCraftPressed",typeof(void))
                    ||!RequireMethod(typeof(InventoryGui),"OnCraftCancelPressed",typeof(void))
                    ||!RequireMethod(typeof(Inventory),"Changed",typeof(void),
                        typeof(bool),typeof(bool))
                    ||!RequireMethod(typeof(Inventory),"ItemCheated",typeof(bool),
                        typeof(Piece.Requirement[]),typeof(int),typeof(bool))
                    ||!RequireMethod(typeof(Player),"TryPlacePiece",typeof(bool),
                        typeof(Piece))
                    ||!RequireMethod(typeof(Player),"PlacePiece",typeof(void),
                        typeof(Piece),typeof(Vector3),typeof(Quaternion),
                        typeof(bool),typeof(bool))
                    ||!RequireMethod(typeof(Player),"UpdatePlacementGhost",
                        typeof(void),typeof(bool))
                    ||!RequireMethod(typeof(Humanoid),"GetRightItem",
                        typeof(ItemDrop.ItemData))
                    ||!RequireMethod(typeof(Player),"GetBuildStamina",typeof(float))
                    ||!RequireMethod(typeof(Player),"GetPlaceDurability",typeof(float),
                        typeof(ItemDrop.ItemData))
                    ||!RequireMethod(typeof(ZNet),"Shutdown",typeof(void),typeof(bool))
                    ||!RequireMethod(typeof(ZNet),"ShutdownWithoutSave",typeof(void),
                        typeof(bool))
                    ||!RequireMethod(typeof(Fireplace),"Interact",typeof(bool),
                        typeof(Humanoid),typeof(bool),typeof(bool))
                    ||!RequireMethod(typeof(Switch),"Interact",typeof(bool),
                        typeof(Humanoid),typeof(bool),typeof(bool))
                    ||!RequireMethod(typeof(Smelter),"OnAddFuel",typeof(bool),
                        typeof(Switch),typeof(Humanoid),typeof(ItemDrop.ItemData))
                    ||!RequireMethod(typeof(CookingStation),"OnAddFuelSwitch",
                        typeof(bool),typeof(Switch),typeof(Humanoid),
                        typeof(ItemDrop.ItemData))
                    ||!RequireMethod(typeof(Smelter),"OnAddOre",typeof(bool),
                        typeof(Switch),typeof(Humanoid),typeof(ItemDrop.ItemData))
                    ||!RequireMethod(typeof(Game),"Shutdown",typeof(void),typeof(bool)))
                {failure="a required game method changed or is missing";return false;}
                // Unlike the later group, these eight are stored before their check, so a failed
                // check returns with them already assigned.
                CraftUpgradeItemField=AccessTools.Field(typeof(InventoryGui),"m_craftUpgradeItem");
                MultiCraftingField=AccessTools.Field(typeof(InventoryGui),"m_multiCrafting");
                MultiCraftAmountField=AccessTools.Field(typeof(InventoryGui),"m_multiCraftAmount");
                CraftVariantField=AccessTools.Field(typeof(InventoryGui),"m_craftVariant");
                PlacementGhostField=AccessTools.Field(typeof(Player),"m_placementGhost");
                PlacementStatusField=AccessTools.Field(typeof(Player),"m_placementStatus");
                LastToolUseTimeField=AccessTools.Field(typeof(Player),"m_lastToolUseTime");
                BuildRemoveDebtField=AccessTools.Field(typeof(Player),"m_buildRemoveDebt");
                // When a field is missing, ?. compares null against the type, which counts as a
                // mismatch. The placement status field only has to be some enum type.
                if(CraftUpgradeItemField?.FieldType!=typeof(ItemDrop.ItemData)
                    ||MultiCraftingField?.FieldType!=typeof(bool)
                    ||MultiCraftAmountField?.FieldType!=typeof(int)
                    ||CraftVariantField?.FieldType!=typeof(int)
                    ||PlacementGhostField?.FieldType!=typeof(GameObject)
                    ||PlacementStatusField?.FieldType.IsEnum!=true
                    ||LastToolUseTimeField?.FieldType!=typeof(float)
                    ||BuildRemoveDebtField?.FieldType!=typeof(int))
                {failure="a payment state field changed or is missing";return false;}
                // The container in-use flag gets its own failure reason, separate from the payment
                // fields.
                ContainerInUseField=AccessTools.Field(typeof(Container),"m_inUse");
                if(ContainerInUseField?.FieldType!=typeof(bool))
                {failure="container local hold field changed";return false;}

                // Checked as a static GameObject but not stored; only its presence and shape
                // matter here.
                var tooltip=AccessTools.Field(typeof(UITooltip),"m_tooltip");
                if(tooltip?.FieldType!=typeof(GameObject)||!tooltip.IsStatic)
                {failure="tooltip display field changed";return false;}

                // This group is held in locals and published only after the whole group passes, so
                // a failure here leaves these properties untouched.
                var craftRecipe=AccessTools.Field(typeof(InventoryGui),"m_craftRecipe");
                var selectedRecipe=AccessTools.Field(typeof(InventoryGui),"m_selectedRecipe");
                // The Recipe property is looked up on the field's own type, public or not. If the
                // field is missing, ?. yields null and the check below fails.
                var selectedRecipeProperty=selectedRecipe?.FieldType.GetProperty("Recipe",
                    BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
                var containerView=AccessTools.Field(typeof(Container),"m_nview");
                var openContainer=AccessTools.Field(typeof(InventoryGui),"m_currentContainer");
                var dragItem=AccessTools.Field(typeof(InventoryGui),"m_dragItem");
                var buildIcon=AccessTools.Field(typeof(BuildUiPieceButton),"m_icon");
                var buildButtons=AccessTools.Field(typeof(BuildUi),"m_pieceButtons");
                var specialButton=AccessTools.Field(typeof(BuildUi),"m_specialPieceButton");
                // GetMethod is read only after the property type matched Recipe, so the property
                // is non-null by then.
                if(craftRecipe?.FieldType!=typeof(Recipe)||selectedRecipe==null
                    ||selectedRecipeProperty?.PropertyType!=typeof(Recipe)
                    ||selectedRecipeProperty.GetMethod==null
                    ||containerView?.FieldType!=typeof(ZNetView)
                    ||openContainer?.FieldType!=typeof(Container)
                    ||dragItem?.FieldType!=typeof(ItemDrop.ItemData)
                    ||buildIcon?.FieldType!=typeof(Image)
                    ||buildButtons?.FieldType!=typeof(List<BuildUiPieceButton>)
                    ||specialButton?.FieldType!=typeof(BuildUiPieceButton))
                {failure="a required game field or recipe property changed or is missing";
                    return false;}
                CraftRecipeField=craftRecipe;SelectedRecipeField=selectedRecipe;
                SelectedRecipeProperty=selectedRecipeProperty;
                ContainerViewField=containerView;OpenContainerField=openContainer;
                DragItemField=dragItem;BuildPieceIconField=buildIcon;
                BuildPieceButtonsField=buildButtons;
                BuildSpecialPieceButtonField=specialButton;

                // Type.EmptyTypes picks the parameterless overloads, matching the signatures
                // already required above.
                LoadContainerMethod=AccessTools.Method(typeof(Container),"Load",Type.EmptyTypes);
                SaveContainerMethod=AccessTools.Method(typeof(Container),"Save",Type.EmptyTypes);
                CheckAccessMethod=AccessTools.Method(typeof(Container),"CheckAccess",
                    new[]{typeof(long)});
                // All three handles must exist before any delegate is built, since CreateDelegate
                // cannot bind a null method.
                if(LoadContainerMethod==null||SaveContainerMethod==null||CheckAccessMethod==null)
                {failure="a container helper method changed or is missing";return false;}
                // If a delegate type does not fit the method, CreateDelegate throws, and the catch
                // below turns that into the failure message.
                LoadContainer=(Func<Container,bool>)Delegate.CreateDelegate(
                    typeof(Func<Container,bool>),LoadContainerMethod);
                SaveContainer=(Action<Container>)Delegate.CreateDelegate(
                    typeof(Action<Container>),SaveContainerMethod);
                CheckAccess=(Func<Container,long,bool>)Delegate.CreateDelegate(
                    typeof(Func<Container,long,bool>),CheckAccessMethod);
                // These helpers stay as MethodInfo and are invoked through reflection by
                // PaymentGameAccess.
                DoCraftingMethod=AccessTools.Method(typeof(InventoryGui),"DoCrafting",
                    new[]{typeof(Player)});
                GetRightItemMethod=AccessTools.Method(typeof(Humanoid),"GetRightItem",Type.EmptyTypes);
                GetBuildStaminaMethod=AccessTools.Method(typeof(Player),"GetBuildStamina",
                    Type.EmptyTypes);
                GetPlaceDurabilityMethod=AccessTools.Method(typeof(Player),"GetPlaceDurability",
                    new[]{typeof(ItemDrop.ItemData)});
                InventoryChangedMethod=AccessTools.Method(typeof(Inventory),"Changed",
                    new[]{typeof(bool),typeof(bool)});
                // Any missing helper fails the whole run, even though the field stages already
                // passed.
                if(DoCraftingMethod==null||GetRightItemMethod==null
                    ||GetBuildStaminaMethod==null||GetPlaceDurabilityMethod==null
                    ||InventoryChangedMethod==null)
                {failure="a payment helper method changed or is missing";return false;}

                // A missing or non-float field leaves SmelterAddedOreTime null without failing
                // validation.
                var addedOreTime=AccessTools.Field(typeof(Smelter),"m_addedOreTime");
                // FieldRefAccess yields a by-reference accessor, so callers can read and write the
                // float on each smelter without FieldInfo calls.
                SmelterAddedOreTime=addedOreTime?.FieldType==typeof(float)
                    ?AccessTools.FieldRefAccess<Smelter,float>(addedOreTime):null;
                var setAnimation=AccessTools.Method(typeof(Smelter),"SetAnimation",
                    new[]{typeof(bool)});
                // Only a void SetAnimation(bool) is bound; any other return type leaves the
                // delegate null.
                SmelterSetAnimation=setAnimation?.ReturnType==typeof(void)
                    ?(Action<Smelter,bool>)Delegate.CreateDelegate(
                        typeof(Action<Smelter,bool>),setAnimation):null;
                return true;
            }
            catch(Exception error){failure="contract inspection failed: "+error.GetType().Name+": "+
                error.Message;return false;}
        }

        /// <summary>
        /// Looks the method up by its exact parameter types through Harmony, which also finds
        /// non-public members, and then requires a matching return type. For example, CheckAccess
        /// with (long) passes only if it returns bool; a missing method or a different return type
        /// gives false.
        /// </summary>
        private static bool RequireMethod(Type type,string name,Type result,
            params Type[] arguments)
        {
            var method=AccessTools.Method(type,name,arguments);
            return method!=null&&method.ReturnType==result&&
                method.GetParameters().Length==arguments.Length;
        }
    }
}
