/*
 * Four kinds of storage operation and seven categories for how one finishes.
 */
namespace LocalCraftFromStoragePrime;

internal enum StorageOperationKind { Craft, Build, Deposit, Supply }

internal enum StorageFinishCategory { Completed, Cancelled, QuietRejection, InsufficientStock, Timeout, Error, Unavailable }
