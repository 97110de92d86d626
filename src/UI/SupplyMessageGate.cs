/*
 * Lets the missing-stock message show once per held input; a different input or a non-hold press
 * re-arms it.
 */
namespace LocalCraftFromStoragePrime;

sealed class SupplyMessageGate
{
    int _input;
    bool _shown;
    internal void Observe(int input, bool hold)
    {
        if (!hold || input != _input) _shown = false;
        _input = input;
    }
    internal bool TryShowMissing()
    {
        if (_shown) return false;
        _shown = true;
        return true;
    }
}
