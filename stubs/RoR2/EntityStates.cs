// Stand-in for the game's EntityStates namespace (RoR2.dll).
namespace EntityStates
{
    public class EntityState
    {
    }

    public class FrozenState : EntityState
    {
    }
}

namespace EntityStates.Drone.DroneCopycat
{
    public class LaserDiscOrb : RoR2.Orbs.Orb
    {
    }
}

namespace EntityStates.Drone.Command
{
    public class CommandBombardment : EntityState
    {
        public class BombardmentOrb : RoR2.Orbs.Orb
        {
        }
    }
}
