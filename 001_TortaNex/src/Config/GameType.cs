/*
 * Sports a connected game can belong to; IClient carries one, and InitializeSystem defaults to
 * Golf.
 */
using System.Diagnostics.CodeAnalysis;
using TortaNex.Handlers;
using TortaNex.Server;
using TortaNex.Tracking;

namespace TortaNex.Config
{
    [SuppressMessage(category: "ReSharper",
        checkId: "InconsistentNaming")]
    public enum GameType
    {
        Hockey,
        Baseball,
        Golf,
        Football,
        Basketball,
        Soccer,
        Bocce,
        Carniville,
        Cricket,
        Lacrosse,
        Rugby,
        Zombie
    }
}
