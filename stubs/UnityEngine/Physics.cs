// Stand-in for UnityEngine's physics types that the game's signatures name: Collider, LayerMask,
// QueryTriggerInteraction. No physics is simulated.
namespace UnityEngine
{
    public class Collider : Component
    {
    }

    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int intVal) => new() { value = intVal };
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }
}
