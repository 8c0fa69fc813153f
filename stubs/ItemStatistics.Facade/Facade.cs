// Facade of ItemStatistics.dll: the declarations the patcher imports into RoR2.dll, so the game
// can be patched before the plugin itself is built against it.
namespace ItemStatistics
{
    public readonly struct ProcChain
    {
    }

    public struct Index
    {
    }

    public class SourceInflictor
    {
    }
}

namespace ItemStatistics.Components
{
    public class TrackedInventory
    {
    }
}
