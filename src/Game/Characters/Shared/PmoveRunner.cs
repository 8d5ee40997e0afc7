/*
 * Keeps one PmoveContext and one PmoveExtras for reuse. On each Run it writes the player state,
 * command, gametype and footstep flag into the context, then calls PlayerMovement.Pmove with the
 * weapon table. The world, animation and saber-move tables are set once in the constructor, and
 * SetClient stores other players' states in bgClients by client number.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    // Treibt PlayerMovement.Pmove mit einem wiederverwendeten PmoveContext.
    // Die PlayerState wird pro Aufruf uebergeben; der Context haelt bgClients, Umgebung und Tabellen.
    public sealed class PmoveRunner
    {
        private readonly WeaponDataTable m_Weapons;
        private readonly PmoveContext m_Context = new PmoveContext();
        private readonly PmoveExtras m_Extras = new PmoveExtras();

        public PmoveRunner(IPmoveWorld world, AnimationTable animations, SaberMoveTable saberMoves, WeaponDataTable weapons)
        {
            m_Context.world = world;
            m_Context.animations = animations;
            m_Context.saberMoves = saberMoves;
            m_Weapons = weapons;
        }

        public PmoveContext Context => m_Context;
        public PmoveExtras Extras => m_Extras;

        public void SetClient(int clientNum, PlayerState ps)
        {
            m_Context.bgClients[clientNum] = ps;
        }

        // Ein Pmove-Tick. pm_type Spectator/Intermission -> tracemask 17, sonst 273.
        public void Run(PlayerState ps, in PlayerCommand cmd, Jk2Gametype gametype, bool noFootsteps)
        {
            m_Context.ps = ps;
            m_Context.cmd = cmd;
            m_Context.gametype = gametype;
            m_Context.noFootsteps = noFootsteps;
            bool spectator = ps.pm_type == 4 || ps.pm_type == 3; // PM_SPECTATOR=4 / PM_INTERMISSION=3
            // The mask depends only on pm_type: for example, pm_type 3 gives 17, while pm_type 0
            // gives 273.
            m_Context.tracemask = spectator ? 17 : 273;
            PlayerMovement.Pmove(m_Context, m_Weapons, m_Extras);
        }
    }
}
