/*
 * Sequences a one-item handoff. Prepare and debit run inside the entered scope; ready, send and
 * feedback run after it is disposed. It returns prepare's reason when no station is prepared,
 * "stock changed" when debit fails, and "dispatched" otherwise. Failures in ready and send invoke
 * their callbacks and rethrow, while a feedback failure is only reported.
 */
using System;

namespace LocalCraftFromStoragePrime;

static class SupplyHandoff
{
    internal static string Run<TStation>(
        Func<IDisposable> enterScope,
        Func<(TStation? Station, string Reason)> prepare,
        Func<TStation, bool> debit,
        Action<TStation> ready,
        Action<TStation> send,
        Action<TStation> feedback,
        Action<Exception> onNotDelivered,
        Action<Exception> onUncertain,
        Action<Exception> onFeedbackWarning) where TStation : class
    {
        TStation station;
        using (enterScope())
        {
            var prepared = prepare();
            if (prepared.Station == null) return prepared.Reason;
            station = prepared.Station;
            if (!debit(station)) return "stock changed";
        }
        try { ready(station); }
        catch (Exception error) { onNotDelivered(error); throw; }
        Exception? feedbackError;
        try
        {
            feedbackError = SupplyDispatch.Send(() => send(station), () => feedback(station));
        }
        catch (Exception error) { onUncertain(error); throw; }
        if (feedbackError != null) onFeedbackWarning(feedbackError);
        return "dispatched";
    }
}
