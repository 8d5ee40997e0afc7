/*
 * A client's user settings held in one value: name, model, team, spectated client number, wins and
 * losses.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public struct ClientUserinfo
    {
        public string netname;
        public string model;
        public Jk2Team team;
        public int spectatorClient;
        public int wins;
        public int losses;
    }
}
