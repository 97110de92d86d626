/*
 * Runs send, then feedback; send exceptions propagate, while a feedback exception is returned
 * instead, and null means success.
 */
using System;

namespace LocalCraftFromStoragePrime;

static class SupplyDispatch
{
    internal static Exception? Send(Action send, Action feedback)
    {
        send();
        try { feedback(); }
        catch (Exception error) { return error; }
        return null;
    }
}
