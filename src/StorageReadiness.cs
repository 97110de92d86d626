/*
 * A three-state readiness enum and an interface that yields readiness records.
 */
using System.Collections.Generic;

namespace LocalCraftFromStoragePrime;

internal enum StorageReadinessState { Unknown, KnownPending, KnownLoaded }

internal interface IStorageReadinessSource
{
    IEnumerable<StorageReadinessRecord> Read();
}
