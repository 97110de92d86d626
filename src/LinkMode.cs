/*
 * Seven link modes: None by default, then requirement, consumption, build, placement.
 */
namespace LocalCraftFromStoragePrime;

internal enum LinkMode { None, RequirementCheck, RequirementDisplay, Consumption, BuildRequirement, BuildDisplay, Placement }
