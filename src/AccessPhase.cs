/*
 * Five access phases, with Idle as the default zero value.
 */
namespace LocalCraftFromStoragePrime;

internal enum AccessPhase { Idle, Ready, Held, Released, Aborted }
