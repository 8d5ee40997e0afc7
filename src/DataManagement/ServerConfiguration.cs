using System;

namespace Synotia.JediArena.Runtime.DataManagement
{
    // Modelliert die Serverkonfiguration/cvars so, dass sie serialisiert und wieder eingelesen werden können.
    [Serializable]
    public class ServerConfiguration
    {
        // Hostname des Servers, der im Browser/Serverbrowser erscheint.
        public string sv_hostname;
        // Kurzbeschreibung des Servers.
        public string sv_description;
        // Nachricht des Tages, die Spielern beim Betreten angezeigt wird.
        public string sv_motd;
        // Maximale Anzahl gleichzeitiger Spieler.
        public int sv_maxclients = 8;
        // Minimale Spieleranzahl für einen Spielstart.
        public int sv_minclients;
        // Spiel-/UDP-Port der Instanz.
        public int sv_port;
        // IP, an die der Server bindet.
        public string sv_ip;
        // Server-Tick-Rate.
        public int sv_tickrate;
        // Clients dürfen fehlende Serverdateien herunterladen.
        public bool sv_allowdownload;
        // Nur signierte Serverdateien zulassen.
        public bool sv_pure;
        // Server-Passwort; leer lassen für einen offenen Server.
        public string sv_password;
        // Passwort für reservierte Plätze.
        public string sv_privatePassword;
        // RCON-Passwort für Remote-Administration.
        public string rconPassword;
        // Adresse des Master-Servers für Online-Spiele.
        public string sv_master;
        // Kartenrotation.
        public string[] sv_mapRotation;
        // Startkarte.
        public string g_mapname;
        // Spielmodus.
        public string g_gametype = "ffa";
        // Maximale Anzahl Spieler im Spiel.
        public int g_maxGameClients;
        // Frag-Limit für FFA/Holocron/Jedi Master (0 = aus).
        public int fraglimit = 20;
        // Frag-Limit für Duelle (0 = aus).
        public int duel_fraglimit = 10;
        // Capture-Limit für CTF (0 = aus).
        public int capturelimit = 8;
        // Zeitlimit der Runde.
        public int timelimit;
        // Rundenlimit (0 = aus).
        public int roundlimit;
        // Dauer einer Runde (0 = aus).
        public int roundtimelimit;
        // Spielregel-Flags.
        public int dmflags;
        // Cheats erlaubt.
        public int sv_cheats;
        // Eigenbeschuss.
        public int g_friendlyFire;
        // Eigenbeschuss mit dem Lichtschwert.
        public int g_friendlySaber;
        // Zeit bis inaktive Spieler entfernt werden.
        public int g_inactivity;
        // Warmup vor dem Rundenstart aktiv.
        public int g_doWarmup;
        // Server-Gravitation.
        public int g_gravity = 800;
        // Bewegungstempo.
        public int g_speed = 250;
        // Rückstoß durch Waffen.
        public int g_knockback = 1000;
        // Zeit bis Waffen respawnen.
        public int g_weaponrespawn = 5;
        // Zeit bis Kraft-Items respawnen.
        public int g_forcerespawn = 60;
        // Warmup-Zeit vor dem Rundenstart.
        public int g_warmup = 20;
        // Unverwundbarkeit nach dem Respawn.
        public int g_spawnInvulnerability = 3000;
        // Spieler dürfen abstimmen.
        public bool g_allowVote = true;
        // Zerstückelung bei Treffern.
        public int g_dismember;
        // Spieler werden automatisch eingeteilt.
        public bool g_teamAutoJoin;
        // Spieler bei Bedarf automatisch auf ein Team umlegen.
        public bool g_teamForceBalance;
        // Deaktivierte Kräfte.
        public int g_forcePowerDisable;
        // Deaktivierte Waffen.
        public int g_weaponDisable;
        // Teams nach Kraftseite.
        public int g_forceBasedTeams;
        // Übungsziele.
        public int g_practiceTargets;
        // Debug-Linien für das Lichtschwert.
        public int g_saberDebugLines;
        // Deaktivierte Waffen im Duell.
        public int g_duelWeaponDisable = 1;
        // Maximaler Kraft-Rang.
        public int g_maxForceRank = 6;
        // Millisekunden bis die Kraft nachlädt.
        public int g_forceRegenTime = 200;
        // Kraft-Dodge (0=aus).
        public int g_forceDodge = 1;
        // Maximale Anzahl getragener Holocrons.
        public int g_MaxHolocronCarry = 3;
        // Lichtschwert-Verhakungen.
        public int g_saberLocking = 1;
        // Private Duelle.
        public int g_privateDuel = 1;
    }
}
