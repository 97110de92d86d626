/*
 * Sorts each inventory item into a category and a send-or-keep decision, each with a reason string
 * for the chat output. Classify and ClassifyUnlisted both call Categorize, which tries a fixed
 * chain: quest flag, gear types, ammo, customization, the prefab lists in NamedLists, then buckets
 * by item type. CategoryDefaults turns the category into a decision. An override replaces that
 * decision, and ClassifyUnlisted holds back most types. The static tables depend on file order,
 * because C# runs static field initializers from top to bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LocalCraftFromStoragePrime
{
    // Decides for each item whether a deposit sends it to a chest or keeps it on
    // the player. Every decision carries its reason, so the chat output can say
    // why any item went where. No game types here.
    internal static class DepositClassifier
    {
        /// <summary>
        /// Exposes WordTable as it stands, so callers see the categories and their words in display
        /// order.
        /// </summary>
        internal static IReadOnlyList<(string Category, string[] Names)> CategoryWordTable { get { return WordTable; } }

        // The named category of a prefab whose meaning its type alone cannot give
        // (a boss summon or drop, a key, quest cargo, siege ammunition, a firework),
        // or null.
        internal static string NamedCategory(string prefab)
        {
            // Lists are searched in NamedLists order, and the first set holding the prefab decides
            // the category. The regular lists such as berries and meat are searched here too, so
            // they can be returned as well as the one-off categories.
            foreach ((string category, HashSet<string> prefabs) in NamedLists)
            {
                // The sets compare ordinally, so the prefab must match in exact case.
                if (prefabs.Contains(prefab)) return category;
            }

            return null;
        }

        /// <summary>
        /// Flattens every NamedLists set into one sequence, in list order. It is re-enumerated on
        /// each use, not cached.
        /// </summary>
        internal static IEnumerable<string> NamedPrefabs
        {
            get { return NamedLists.SelectMany(l => l.Prefabs); }
        }

        internal static DepositClassification Classify(DepositItemFacts facts, DepositOverride ov)
        {
            // The category is worked out even when an override applies, so the result can still
            // show what the item is.
            var (category, reason, unrecognized) = Categorize(facts);

            // An override wins; otherwise the category default decides.
            if (ov != null) return new DepositClassification(ov.Decision, category, "Override: " + ov.Reason, false, true);
            // Every category Categorize can return has a CategoryDefaults entry. A new category
            // needs one too, or this lookup throws KeyNotFoundException.
            return new DepositClassification(CategoryDefaults[category], category, reason, unrecognized, false);
        }

        // An item not in the built-in list: even where its category default sends
        // it, only the Material, Trophy and Fish types are sent.
        internal static DepositClassification ClassifyUnlisted(DepositItemFacts facts)
        {
            var (category, reason, unrecognized) = Categorize(facts);
            var decision = CategoryDefaults[category];
            // For example, an unlisted Consumable with no kitchen producer comes out as
            // "ingredients" with a default of Send. Its type is not in UnlistedSendTypes, so it is
            // kept. An unlisted Trophy is still sent.
            if (decision == DepositDecision.Send && !UnlistedSendTypes.Contains(facts.ItemType))
            {
                return new DepositClassification(DepositDecision.Keep, category, "Not in the built-in list; only Material, Trophy and Fish are sent (" + reason + ")", unrecognized, false);
            }

            return new DepositClassification(decision, category, reason, unrecognized, false);
        }

        // What the item is, and why. First match wins: a quest item does not turn
        // into plain material just because the prefab is named in a list.
        private static (string Category, string Reason, bool Unrecognized) Categorize(DepositItemFacts facts)
        {
            // The checks below run top to bottom and return on the first hit. Moving one changes
            // the results, for example letting a quest item fall into a type bucket.
            string type = facts.ItemType;
            if (facts.Quest) return ("quest items", "Quest item", false);
            // Gear types are checked before the named lists, so a saddle reaches the "gear" entry
            // in NamedLists only if its type is not in GearTypes.
            if (GearTypes.Contains(type)) return ("gear", type + " (gear)", false);
            if (type == "Ammo" || type == "AmmoNonEquipable") return ("ammo", type + " (ammo and bait)", false);
            if (type == "Customization") return ("misc", "Customization (hair/beard style)", false);

            // One-off items where type and category part ways (the named lists).
            string named = NamedCategory(facts.Prefab);
            if (named != null) return (named, NamedReason(named, type), false);

            // Type buckets.
            if (type == "Trophy") return ("trophies", "Trophy", false);
            if (type == "Fish") return ("fish", "Fish (raw catch)", false);
            if (type == "Material")
            {
                // A Material with any trader value above zero, say 10, becomes "valuables" before
                // the food-station and plain-material checks are tried.
                if (facts.Value > 0) return ("valuables", "Material with a trader value", false);
                // Only a "recipe:" producer at one of FoodStations counts here. An item with
                // producer "recipe:piece_cauldron" gets the reason "Material made at
                // piece_cauldron (ingredient waiting for the next station)".
                if (IsMadeAtFoodStation(facts)) return ("ingredients", "Material made at " + StationList(facts) + " (ingredient waiting for the next station)", false);

                // Anything else is a crafting material.
                return ("materials", "Material", false);
            }

            if (type == "Consumable")
            {
                // A mead_ key marks a mead or potion.
                if (facts.Key.StartsWith("mead_", StringComparison.Ordinal))
                    return ("meads", "Consumable with a mead_ key (mead or potion)", false);

                // Producers are prefix-tagged strings, and only the recipe, cook and ferment tags
                // count as kitchen work.
                List<string> kitchen = facts.Producers.Where(IsKitchenProducer).ToList();
                if (kitchen.Count > 0)
                {
                    // Anything fermented is a mead, and so is a kitchen-made item
                    // without health, stamina or eitr; the rest is prepared food.
                    bool brewed = kitchen.Any(p => p.StartsWith("ferment:", StringComparison.Ordinal))
                        || (facts.FoodHealth == 0f && facts.FoodStamina == 0f && facts.FoodEitr == 0f);
                    // For example, producer "cook:x" with FoodHealth 20 gives "food". The same
                    // producer with health, stamina and eitr all exactly 0 gives "meads". Any
                    // "ferment:" producer gives "meads" whatever the food values are.
                    return (brewed ? "meads" : "food", "Consumable made at " + StationList(facts), false);
                }

                // Harvested or dropped consumables.
                return ("ingredients", "Consumable not made in a kitchen (harvested/dropped)", false);
            }

            // This is the only path that marks a result unrecognized. An empty type string is
            // shown as "Unknown type".
            return ("misc", (type.Length > 0 ? type : "Unknown type") + " with no category", true);
        }

        // Recipes, cooking and fermentation count as kitchen producers.
        private static bool IsKitchenProducer(string producer)
        {
            // Matching is ordinal and prefix-only, so the tag must be lower case and come first.
            return producer.StartsWith("recipe:", StringComparison.Ordinal)
                || producer.StartsWith("cook:", StringComparison.Ordinal)
                || producer.StartsWith("ferment:", StringComparison.Ordinal);
        }

        // The reason text for a named one-off item: its meaning, not its type.
        private static string NamedReason(string category, string type)
        {
            // The categories not listed here, such as berries or meat, fall to the default text.
            // For example, "berries" gives "Named berries item".
            switch (category)
            {
                case "boss items":
                    return "Boss summon or boss drop";
                case "eggs":
                    return "Egg (collected, then cooked or hatched)";
                case "keys":
                    return "Key";
                case "food":
                    return "Feast (prepared food)";
                case "ammo":
                    return "Siege ammo";
                case "fireworks":
                    return "Firework (carried to set off)";
                case "quest items":
                    return "Quest cargo (carried to Hildir)";
                case "gear":
                    return "Saddle (reusable mount tool)";
                case "materials":
                    // With type "Material" this reads "Material crafting material". The type is
                    // put in as it stands.
                    return type + " crafting material";
                case "misc":
                    return type + " one-off item";
                default:
                    return "Named " + category + " item";
            }
        }

        // How the classifier reads names: trimmed, lower case, `$item_` dropped,
        // spaces / `_` / `-` / `'` / `.` removed.
        internal static string Normalize(string value)
        {
            // Null becomes an empty string. The result is lowered before the prefix test, so
            // "$ITEM_" is dropped too.
            string n = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (n.StartsWith("$item_", StringComparison.Ordinal)) n = n.Substring(6);

            StringBuilder sb = new StringBuilder(n.Length);
            foreach (char c in n)
            {
                // char.IsWhiteSpace also drops tabs and other whitespace inside the text. For
                // example, "$item_Boss Items" becomes "bossitems", and "Prepared-Food" becomes
                // "preparedfood".
                if (c == ' ' || c == '_' || c == '-' || c == '\'' || c == '.' || char.IsWhiteSpace(c)) continue;
                sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Only "recipe:" producers count, and the station name after the prefix must match a
        /// FoodStations entry exactly. A "cook:" or "ferment:" producer never makes an item a
        /// food-station ingredient.
        /// </summary>
        private static bool IsMadeAtFoodStation(DepositItemFacts facts)
        {
            return facts.Producers.Any(p => p.StartsWith("recipe:", StringComparison.Ordinal)
                && FoodStations.Contains(p.Substring("recipe:".Length)));
        }

        private static string StationList(DepositItemFacts facts)
        {
            // Cuts each producer up to and including its first colon and removes duplicates
            // ordinally, keeping first-seen order. For example, "recipe:piece_cauldron" and
            // "cook:piece_cauldron" give "piece_cauldron". All producers are listed, not only
            // kitchen ones, and an empty list gives an empty string.
            return string.Join(", ", facts.Producers.Select(p => { int c = p.IndexOf(':'); return c >= 0 ? p.Substring(c + 1) : p; }).Distinct(StringComparer.Ordinal));
        }

        private static IReadOnlyDictionary<string, string> BuildCategoryWords()
        {
            // Keys are Normalize output, so a lookup must normalize its input first. "boss items"
            // is stored as "bossitems".
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach ((string category, string[] names) in WordTable)
            {
                // A word used by two categories would map to the later one, because the indexer
                // overwrites.
                foreach (string name in names) map[Normalize(name)] = category;
            }

            return map;
        }

        private static HashSet<string> Set(params string[] names)
        {
            // Ordinal comparison makes every set below case-sensitive.
            return new HashSet<string>(names, StringComparer.Ordinal);
        }

        // Every category's default decision.
        internal static readonly IReadOnlyDictionary<string, DepositDecision> CategoryDefaults = new Dictionary<string, DepositDecision>(StringComparer.Ordinal)
        {
            // Sent to a chest.
            { "berries", DepositDecision.Send },
            { "mushrooms", DepositDecision.Send },
            { "produce", DepositDecision.Send },
            { "meat", DepositDecision.Send },
            { "fish", DepositDecision.Send },
            { "ingredients", DepositDecision.Send },
            { "seeds", DepositDecision.Send },
            { "eggs", DepositDecision.Send },
            { "trophies", DepositDecision.Send },
            { "valuables", DepositDecision.Send },
            { "boss items", DepositDecision.Send },
            { "materials", DepositDecision.Send },

            // Kept on the player.
            { "food", DepositDecision.Keep },
            { "meads", DepositDecision.Keep },
            { "ammo", DepositDecision.Keep },
            { "gear", DepositDecision.Keep },
            { "keys", DepositDecision.Keep },
            { "quest items", DepositDecision.Keep },
            { "fireworks", DepositDecision.Keep },

            { "misc", DepositDecision.Keep }
        };

        // The words that name each category, in display order.
        private static readonly (string Category, string[] Names)[] WordTable =
        {
            ("berries", new[] { "berries", "berry" }),
            ("mushrooms", new[] { "mushrooms" }),
            ("produce", new[] { "produce", "vegetables", "vegetable" }),
            ("meat", new[] { "meat" }),
            ("fish", new[] { "fish" }),
            ("ingredients", new[] { "ingredients", "ingredient" }),
            ("seeds", new[] { "seeds", "seed" }),
            ("eggs", new[] { "eggs" }),
            ("trophies", new[] { "trophies", "trophy" }),
            ("valuables", new[] { "valuables", "valuable" }),
            ("boss items", new[] { "boss items", "boss item", "boss drops", "summons" }),
            ("materials", new[] { "materials", "material" }),
            ("food", new[] { "food", "foods", "prepared food" }),
            ("meads", new[] { "meads", "mead", "potions", "potion" }),
            ("ammo", new[] { "ammo", "arrows", "bolts", "bait" }),
            ("gear", new[] { "gear", "weapons", "armor", "tools" }),
            ("keys", new[] { "keys", "key" }),
            ("quest items", new[] { "quest items", "quest item", "quest cargo" }),
            ("fireworks", new[] { "fireworks", "firework" }),
            ("misc", new[] { "misc" })
        };

        /// <summary>
        /// CategoryOrder and CategoryWords must stay below WordTable, because static fields
        /// initialize in file order. Above it, WordTable would still be null when they are built.
        /// </summary>
        internal static readonly IReadOnlyList<string> CategoryOrder = WordTable.Select(w => w.Category).ToArray();

        /// <summary>
        /// It is built once, at type initialization, from WordTable's current contents.
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, string> CategoryWords = BuildCategoryWords();

        /// <summary>
        /// These are checked before any prefab list, so an item of one of these types is "gear"
        /// even if its prefab appears in NamedLists.
        /// </summary>
        internal static readonly IReadOnlyCollection<string> GearTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow", "Shield",
            "Helmet", "Chest", "Legs", "Hands", "Shoulder", "Utility", "Trinket", "Tool", "Torch",
            "Attach_Atgeir"
        };

        // Built-in lists of regular items.

        private static readonly HashSet<string> Berries = Set("Raspberry", "Blueberries",
            "Cloudberry", "Lingonberry", "Vineberry", "Pukeberries");

        /// <summary>
        /// The regular lists are matched through NamedLists like the one-off ones. They are reached
        /// only after the quest, gear, ammo and customization checks.
        /// </summary>
        private static readonly HashSet<string> Mushrooms = Set("Mushroom", "MushroomYellow",
            "MushroomBlue", "MushroomJotunPuffs", "MushroomMagecap", "MushroomSmokePuff",
            "MushroomBzerker");

        /// <summary>
        /// Barley and Oat are "produce" here, while their flours sit in Ingredients.
        /// </summary>
        private static readonly HashSet<string> Produce = Set("Onion", "Carrot", "Turnip", "Barley",
            "Honey", "Fiddleheadfern", "Kale", "Poteitr", "Oat");

        /// <summary>
        /// Spoiled meat is included, so it is sent with the other meat.
        /// </summary>
        private static readonly HashSet<string> Meat = Set("RawMeat", "DeerMeat", "NeckTail",
            "WolfMeat", "LoxMeat", "SerpentMeat", "HareMeat", "ChickenMeat", "BugMeat",
            "AsksvinMeat", "VoltureMeat", "BjornMeat", "BoneMawSerpentMeat", "MooseMeat",
            "SealBlubber", "RottenMeat");

        /// <summary>
        /// Only these two prefabs are raw fish by name. Other items of type Fish reach the "fish"
        /// bucket through their type.
        /// </summary>
        private static readonly HashSet<string> RawFish = Set("FishRaw", "FishAnglerRaw");

        /// <summary>
        /// Tree seeds and crop seeds share the one "seeds" category.
        /// </summary>
        private static readonly HashSet<string> Seeds = Set("Acorn", "BeechSeeds", "BirchSeeds",
            "FirCone", "FirConeFrost", "PineCone", "CarrotSeeds", "OnionSeeds", "TurnipSeeds",
            "KaleSeeds", "OatSeeds", "PoteitrSeeds", "VineberrySeeds", "VineGreenSeeds");

        /// <summary>
        /// Any of these prefabs is "ingredients" whatever its type, unless an earlier check in
        /// Categorize already matched.
        /// </summary>
        private static readonly HashSet<string> Ingredients = Set("Bloodbag", "CuredSquirrelHamstring",
            "Entrails", "FragrantBundle", "FreezeGland", "FreshSeaweed", "GiantBloodSack",
            "GreydwarfEye", "Ooze", "PowderedDragonEgg", "PungentPebbles", "Sap", "Dandelion",
            "Thistle", "SpiceAshlands", "SpiceDeepNorth", "SpiceForests", "SpiceMistlands",
            "SpiceMountains", "SpiceOceans", "SpicePlains", "BarleyFlour", "OatFlour");

        // Named one-off items whose prefab holds the meaning the type alone cannot say.
        private static readonly HashSet<string> Eggs = Set("ChickenEgg", "AsksvinEgg", "VoltureEgg");

        /// <summary>
        /// The boss items list is first in NamedLists, so a prefab in it is a boss item even if a
        /// later list also holds it.
        /// </summary>
        private static readonly HashSet<string> BossItems = Set("HardAntler", "AncientSeed",
            "WitheredBone", "DragonEgg", "DragonTear", "GoblinTotem", "YagluthDrop", "QueenDrop",
            "FaderDrop", "Bell");

        /// <summary>
        /// Keys default to Keep, so they stay on the player.
        /// </summary>
        private static readonly HashSet<string> Keys = Set("CryptKey", "DvergrKey", "BloodGoldKey",
            "HildirKey_forestcrypt", "HildirKey_mountaincave", "HildirKey_plainsfortress");

        /// <summary>
        /// The _Material variants are also "food", so they are kept rather than sent as materials.
        /// </summary>
        private static readonly HashSet<string> Feasts = Set("FeastAshlands", "FeastBlackforest",
            "FeastDeepNorth", "FeastMeadows", "FeastMistlands", "FeastMountains", "FeastOceans",
            "FeastPlains", "FeastSwamps", "FeastAshlands_Material", "FeastBlackforest_Material",
            "FeastDeepNorth_Material", "FeastMeadows_Material", "FeastMistlands_Material",
            "FeastMountains_Material", "FeastOceans_Material", "FeastPlains_Material",
            "FeastSwamps_Material");

        /// <summary>
        /// Each colour has its own prefab, so a new colour needs its own entry here.
        /// </summary>
        private static readonly HashSet<string> Fireworks = Set("FireworksRocket_White",
            "FireworksRocket_Blue", "FireworksRocket_Cyan", "FireworksRocket_Green",
            "FireworksRocket_Purple", "FireworksRocket_Red", "FireworksRocket_Yellow");

        /// <summary>
        /// Siege ammo maps to "ammo" and is kept, even though its type is not Ammo.
        /// </summary>
        private static readonly HashSet<string> SiegeAmmo = Set("BombSiege", "Catapult_ammo",
            "Catapult_Ammo_BloodGold");

        /// <summary>
        /// These reach the "gear" category only when their type is not already in GearTypes.
        /// </summary>
        private static readonly HashSet<string> Saddles = Set("SaddleLox", "SaddleAsksvin",
            "SaddleMoose");   // reusable mount tools

        /// <summary>
        /// Quest cargo is caught here when the item's quest flag is not set, because the quest
        /// check comes first.
        /// </summary>
        private static readonly HashSet<string> QuestCargo = Set("chest_hildir1", "chest_hildir2", "chest_hildir3");

        /// <summary>
        /// This and every other set must stay above NamedLists, since static fields initialize in
        /// file order. A set declared below it would still be null when NamedLists is built, and
        /// NamedCategory would then throw.
        /// </summary>
        private static readonly HashSet<string> MiscMaterials = Set("BarrelRings", "ScytheHandle",
            "HatefulBlood");

        // One-off items that belong to no other category.
        private static readonly HashSet<string> MiscOneOffs = Set("BarberKit");

        // Named categories come before the regular lists; the first list holding a
        // prefab wins.
        private static readonly (string Category, HashSet<string> Prefabs)[] NamedLists =
        {
            ("boss items", BossItems),
            ("eggs", Eggs),
            ("keys", Keys),
            ("quest items", QuestCargo),
            ("food", Feasts),
            ("ammo", SiegeAmmo),
            ("fireworks", Fireworks),
            ("gear", Saddles),
            ("berries", Berries),
            ("mushrooms", Mushrooms),
            ("produce", Produce),
            ("meat", Meat),
            ("fish", RawFish),
            ("seeds", Seeds),
            ("ingredients", Ingredients),
            ("materials", MiscMaterials),
            ("misc", MiscOneOffs)
        };

        // Made on a food bench = food ingredient; made elsewhere = crafting ingredient.
        private static readonly HashSet<string> FoodStations = Set("piece_preptable", "piece_cauldron", "piece_MeadCauldron");

        // The only types an unlisted item is sent with.
        private static readonly HashSet<string> UnlistedSendTypes = Set("Material", "Trophy", "Fish");
    }
}
