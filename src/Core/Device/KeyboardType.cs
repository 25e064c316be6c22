/*
 * Lists the keyboard models. StartUpdater passes the member name as the updater's first argument.
 */
namespace NorlaLia.Core.Device
{
    enum KeyboardType
    {
        Cyberel,
        TKL,
        M17X_R4
    }
}
