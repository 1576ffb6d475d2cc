using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;

namespace StockLimits
{
    /// <summary>
    /// The workplaces limits belong to: the station a zombie works at, its key in the limit table, its
    /// worker, its kind (factory bench, farm, endless station or a regular one) and the recipes it runs.
    /// </summary>
    internal static class Workplaces
    {
        /// <summary>
        /// A gardener's own station, kept in a private field. Null when the field can't be found; a
        /// gardener then counts the object it is attached to as its station.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZombieWgoData, SGuid> GardenerStation = TryGardenerStation();

        /// <summary>The workplace's persistent id: the first column of the limit file, turned back into the
        /// workplace with MainGame.WorldData.GetWgoData(new SGuid(key)).</summary>
        internal static string KeyOf(WgoData workplace)
        {
            return workplace.UniqueId.Id;
        }

        /// <summary>The zombie working the station. Null when none does, and the limits then hold nothing
        /// back there.</summary>
        internal static ZombieWgoData WorkerOf(WgoData workplace)
        {
            return workplace.Worker as ZombieWgoData;
        }

        /// <summary>The conveyor factory's workbench.</summary>
        internal static bool IsFactoryBench(WgoData workplace)
        {
            return workplace is ConveyorWgoData conveyor && conveyor.ConveyorComponent is ConveyorWorkbenchComponent;
        }

        /// <summary>A farm: the station a gardener works from.</summary>
        internal static bool IsGardenStation(WgoData workplace)
        {
            return WorkerOf(workplace)?.ZombieType == ZombieType.Gardener;
        }

        /// <summary>
        /// A station that runs on its own, without a craft queue: it offers recipes, and every one of them
        /// is an auto craft. A station that offers nothing is not endless.
        /// </summary>
        internal static bool IsEndlessStation(WgoData workplace)
        {
            if (workplace.CraftComponent == null)
                return false;
            bool any = false;
            foreach (CraftDefBase craft in workplace.CraftComponent.AvailableCrafts)
            {
                if (!craft.isAuto)
                    return false;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// The recipes the workplace runs, as their outputs, each once. A farm's are the crops chosen on the
        /// garden tablets of its area; any other station's are the crafts it offers, so their ids are those
        /// of CraftComponent.AvailableCrafts. Never null.
        /// </summary>
        internal static List<RecipeOutputs> Recipes(WgoData workplace)
        {
            List<RecipeOutputs> recipes = new List<RecipeOutputs>();
            if (IsGardenStation(workplace))
            {
                if (workplace.WorldZoneData == null)
                    return recipes;
                foreach (var id in workplace.WorldZoneData.wgoDataList)
                {
                    WgoData tablet = MainGame.WorldData.GetWgoData(id);
                    if (tablet?.Definition == null || tablet.Definition.interactionType != WGODef.InteractionType.GardenTablet)
                        continue;
                    // A tablet holds the seed of the crop it asks for, read the same way as a bed's crop.
                    RecipeOutputs crop = Outputs.ForGardenBed(tablet);
                    if (crop != null && !recipes.Contains(crop))
                        recipes.Add(crop);
                }
                return recipes;
            }

            if (workplace.CraftComponent == null)
                return recipes;
            // The trim paths other than a farm's: the station machines, a Crafter's bench and the factory
            // bench's Factory zombie. Elsewhere nothing destroys, so the outputs are copied as not
            // trimmable and a capped one pauses; the ones Outputs.For shares stay as they are.
            bool trimmed = IsEndlessStation(workplace)
                || WorkerOf(workplace)?.ZombieType == (IsFactoryBench(workplace) ? ZombieType.Factory : ZombieType.Crafter);
            foreach (CraftDefBase craft in workplace.CraftComponent.AvailableCrafts)
            {
                // Outputs.For gives null for fuel crafts and recipes with nothing to count.
                RecipeOutputs outputs = Outputs.For(craft);
                if (outputs == null || recipes.Exists(r => r.RecipeId == outputs.RecipeId))
                    continue;
                if (!trimmed)
                {
                    RecipeOutputs kept = new RecipeOutputs { RecipeId = outputs.RecipeId };
                    foreach (OutputInfo o in outputs.Items)
                        kept.Items.Add(new OutputInfo { ItemId = o.ItemId, Group = o.Group, Trimmable = false, Quality = o.Quality,
                            IsProduct = o.IsProduct, IntoWoodPile = o.IntoWoodPile, ByChance = o.ByChance, ConditionId = o.ConditionId });
                    outputs = kept;
                }
                recipes.Add(outputs);
            }
            return recipes;
        }

        /// <summary>
        /// The recipes the Production tab lists. Item1 holds the station's own production, the recipes with
        /// at least one sure output; Item2 the "other recipes", whose every output comes only by chance.
        /// Both are never null.
        /// </summary>
        internal static (List<RecipeOutputs>, List<RecipeOutputs>) ShownRecipes(WgoData workplace)
        {
            List<RecipeOutputs> own = new List<RecipeOutputs>();
            List<RecipeOutputs> byChance = new List<RecipeOutputs>();
            foreach (RecipeOutputs recipe in Recipes(workplace))
                (recipe.Items.TrueForAll(o => o.ByChance) ? byChance : own).Add(recipe);
            return (own, byChance);
        }

        /// <summary>
        /// The workplace whose limits the zombie's Production tab edits: the zombie's station, when it
        /// stands in an area and has something to limit, or is a farm (which shows how to choose a crop
        /// while it has none). Null hides the tab.
        /// </summary>
        internal static WgoData OfZombie(ZombieWgoData zombie)
        {
            WgoData workplace = RawOfZombie(zombie);
            if (workplace?.WorldZoneData == null)
                return null;
            return IsGardenStation(workplace) || Recipes(workplace).Count > 0 ? workplace : null;
        }

        /// <summary>
        /// The zombie's station, whatever it makes: a gardener's own station, else the object the zombie is
        /// attached to. Null for no zombie or no station.
        /// </summary>
        internal static WgoData RawOfZombie(ZombieWgoData zombie)
        {
            if (zombie == null)
                return null;
            if (zombie.ZombieType == ZombieType.Gardener && GardenerStation != null)
            {
                SGuid home = GardenerStation(zombie);
                if (!SGuid.IsNullOrEmpty(home))
                    return MainGame.WorldData.GetWgoData(home);
            }
            return zombie.AttachedWgoData;
        }

        /// <summary>The station's name in the game's language, else its id.</summary>
        internal static string DisplayName(WgoData workplace)
        {
            return LLBase.HasL(workplace.id) ? LLBase.L(workplace.id) : workplace.id;
        }

        private static AccessTools.FieldRef<ZombieWgoData, SGuid> TryGardenerStation()
        {
            try
            {
                return AccessTools.FieldRefAccess<ZombieWgoData, SGuid>("gardenerStation");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("A gardener's own station can't be read (gardenerStation: " + e.Message + "); gardeners use the object they are attached to.");
                return null;
            }
        }
    }
}
