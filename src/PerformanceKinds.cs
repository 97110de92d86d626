/*
 * Labels for the plug-in's diagnostics: which craft path ran, who asked for an enumeration, and
 * why a cached discovery result could not be reused.
 */
namespace LocalCraftFromStoragePrime;

// Each value indexes its column in PerformanceCounters (keys rc,rn,rd,br,bn,bd,pl,cs,ba,uk).
internal enum CraftPathKind { RecipeCheck, RecipeCheckNested, RecipeDisplay, BuildRequirement, BuildRequirementNested, BuildDisplay, Placement, Consumption, BuildAvailability, Unknown }

internal enum EnumerateCaller { Presence, DiscoveryScan, Capture }

// Keys nocache,player,station,radius,origin,expired,callback,other.
internal enum DiscoveryMissReason { NoCachedResult, PlayerChanged, StationChanged, RadiusChanged, OriginChanged, TimeExpired, CallbackDiagnostics, SettingsChanged }
