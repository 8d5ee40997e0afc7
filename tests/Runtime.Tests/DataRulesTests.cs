/*
 * Loads the shipped data through Game.Start and checks the game's rules on it. The checks cover
 * the character, weapon, item, map, gametype and server tables, the TGA decoder on small
 * hand-built files, weapon selection, powerup pickup, player name and team model rules, and the
 * gametype factory. Each data test fetches its loaders from the ServiceLocator after Game.Start;
 * the decoder, name and factory tests call static methods directly.
 */
using System;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.World.Shared;
using Synotia.JediArena.Runtime.GametypeManagement;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;
using Xunit;

namespace Runtime.Tests
{
    /// <summary>The shipped data as the game's loaders read it at start, and the rules those loaders and the server rest on.</summary>
    public class DataRulesTests
    {
        [Fact]
        public void TheShippedDataFilesLoadThroughTheGamesLoaders()
        {
            // Game.Start registers the loaders and tables that the test then fetches from the
            // ServiceLocator.
            Game.Start();

            CharacterTables tables = ServiceLocator.Get<CharacterTables>();
            Assert.True(tables.Animations[Jk2Anim.BOTH_STAND1].numFrames > 0);
            Assert.NotEqual(tables.SaberMoves[1].name, tables.SaberMoves[2].name);
            Assert.True(tables.Weapons[Jk2Weapon.WP_SABER].fireTime > 0);
            Assert.NotEmpty(ServiceLocator.Get<ItemDataLoader>().Items.items);
            MapDefinition map = ServiceLocator.Get<MapDataLoader>().GetByMapId("ARENA");
            Assert.NotEmpty(map.spawnPoints);
            Assert.NotEmpty(map.redTeamSpawnPoints);
            // A spawn point's yaw is a view yaw (0 looks along +z, 90 along +x): each faces the arena's middle.
            foreach (SpawnPointData spot in map.spawnPoints)
                Assert.True(Mathf.Sin(spot.yaw * Mathf.Deg2Rad) * -spot.x + Mathf.Cos(spot.yaw * Mathf.Deg2Rad) * -spot.z > 0f, $"spawn point yaw {spot.yaw}");
            // An unknown map id gives null rather than an exception.
            Assert.Null(ServiceLocator.Get<MapDataLoader>().GetByMapId("nowhere"));
            GametypeDefinitionLoader gametypes = ServiceLocator.Get<GametypeDefinitionLoader>();
            Assert.Contains("ctf", gametypes.GetAllGametypeIds());
            Assert.Equal((int)Jk2Gametype.GT_FFA, gametypes.GetByGametypeId("ffa").jk2Gametype);
            Assert.Equal(7777, ServiceLocator.Get<ServerConfigurationLoader>().Configuration.sv_port);
            // These expect the shipped server configuration's port and frag limit.
            Assert.Equal(20, ServiceLocator.Get<ServerConfigurationLoader>().Configuration.fraglimit);
        }

        /// <summary>
        /// Builds an 18-byte TGA header with no ID field and no colour map: byte 2 is the image
        /// type, bytes 12 and 14 set width and height to 2, byte 16 is the bits per pixel, and bit
        /// 5 of byte 17 (32) marks a top-left origin. The pixel bytes follow the header.
        /// </summary>
        static byte[] Tga(int type, int bits, bool originTop, params byte[] pixels)
        {
            var data = new byte[18 + pixels.Length];
            data[2] = (byte)type;
            data[12] = 2;
            data[14] = 2;
            data[16] = (byte)bits;
            data[17] = (byte)(originTop ? 32 : 0);
            pixels.CopyTo(data, 18);
            return data;
        }

        [Fact]
        public void TgaFilesDecodeRawCompressedAndGreyBottomRowFirst()
        {
            // 2x2, 24 bit, stored top row first: blue, green / red, white.
            Color32[] raw = TgaDecoder.Decode(Tga(2, 24, true, 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255)).GetPixels32();
            // TGA stores pixels as blue, green, red, so 255, 0, 0 is blue. GetPixels32 gives the
            // bottom row first, so index 0 is the bottom-left pixel (red) and index 2 is the
            // top-left pixel (blue).
            Assert.Equal(new Color32(255, 0, 0, 255), raw[0]);
            Assert.Equal(new Color32(0, 0, 255, 255), raw[2]);

            // One repeated packet of 3 and one raw packet of 1, 32 bit with alpha.
            Color32[] rle = TgaDecoder.Decode(Tga(10, 32, false, 0x82, 1, 2, 3, 4, 0x00, 9, 8, 7, 6)).GetPixels32();
            // Type 10 is run-length coded. Header 0x82 has the high bit set for a repeat, with a
            // count of 2 + 1 = 3 copies of BGRA 1, 2, 3, 4, giving (3, 2, 1, 4). Header 0x00 is
            // one raw pixel, 9, 8, 7, 6, which becomes (7, 8, 9, 6) as the fourth pixel.
            Assert.Equal(new Color32(3, 2, 1, 4), rle[2]);
            Assert.Equal(new Color32(7, 8, 9, 6), rle[3]);

            // Type 3 is 8-bit grey; each byte fills all three colour channels, and alpha is
            // opaque.
            Assert.Equal(new Color32(7, 7, 7, 255), TgaDecoder.Decode(Tga(3, 8, false, 7, 7, 7, 7)).GetPixels32()[1]);
            // Type 1, a colour-mapped image, is rejected, as is data shorter than the header.
            Assert.Throws<FormatException>(() => TgaDecoder.Decode(Tga(1, 8, false, 0, 0, 0, 0)));
            Assert.Throws<FormatException>(() => TgaDecoder.Decode(new byte[5]));
        }

        [Fact]
        public void WeaponKeysSelectTheWeaponsThePlayerHoldsWithAmmo()
        {
            Game.Start();
            WeaponDataTable weapons = ServiceLocator.Get<CharacterTables>().Weapons;
            var ps = new PlayerState();
            // The held weapons are a bit mask in STAT_WEAPONS, one bit per weapon number.
            ps.stats[(int)StatIndex.STAT_WEAPONS] = 1 << (int)Jk2Weapon.WP_SABER | 1 << (int)Jk2Weapon.WP_BRYAR_PISTOL;
            ps.ammo[weapons[Jk2Weapon.WP_BRYAR_PISTOL].ammoIndex] = 100;

            // The saber is selectable with no ammo set, the pistol needs its ammo, and the blaster
            // is not held at all.
            Assert.True(Synotia.JediArena.Runtime.Game.Characters.Client.WeaponSelection.WeaponSelectable(ps, weapons, (int)Jk2Weapon.WP_SABER));
            Assert.True(Synotia.JediArena.Runtime.Game.Characters.Client.WeaponSelection.WeaponSelectable(ps, weapons, (int)Jk2Weapon.WP_BRYAR_PISTOL));
            Assert.False(Synotia.JediArena.Runtime.Game.Characters.Client.WeaponSelection.WeaponSelectable(ps, weapons, (int)Jk2Weapon.WP_BLASTER));
            ps.ammo[weapons[Jk2Weapon.WP_BRYAR_PISTOL].ammoIndex] = 0;
            Assert.False(Synotia.JediArena.Runtime.Game.Characters.Client.WeaponSelection.WeaponSelectable(ps, weapons, (int)Jk2Weapon.WP_BRYAR_PISTOL));
        }

        [Fact]
        public void APlayerHoldingTheYsalamiriTakesNoOtherPowerupButABoonHolderTakesTheYsalamiri()
        {
            Game.Start();
            var items = new ItemTable(ServiceLocator.Get<ItemDataLoader>().Items);
            WeaponDataTable weapons = ServiceLocator.Get<CharacterTables>().Weapons;
            var boon = new ItemEntityState(items.FindItem("item_force_boon"), 0, 0, 0, 0);
            var ysalamiri = new ItemEntityState(items.FindItem("item_ysalamiri"), 0, 0, 0, 0);
            var ps = new PlayerState();
            ps.powerups[(int)Powerup.PW_FORCE_BOON] = 30000;
            // A player holding Force Boon can still pick up the Ysalamiri.
            Assert.True(WorldBgMisc.CanItemBeGrabbed(Jk2Gametype.GT_FFA, items, weapons, in ysalamiri, ps));

            ps.powerups[(int)Powerup.PW_FORCE_BOON] = 0;
            ps.powerups[(int)Powerup.PW_YSALAMIRI] = 30000;
            // A Ysalamiri holder cannot pick up Boon but can pick up another Ysalamiri.
            Assert.False(WorldBgMisc.CanItemBeGrabbed(Jk2Gametype.GT_FFA, items, weapons, in boon, ps));
            Assert.True(WorldBgMisc.CanItemBeGrabbed(Jk2Gametype.GT_FFA, items, weapons, in ysalamiri, ps));
        }

        [Fact]
        public void PlayerNamesAndTeamSkinsFollowTheServersRules()
        {
            // Leading spaces go and ^0 is dropped while ^1 stays; runs of six spaces come out as
            // three; a name made only of colour codes, or null, becomes "Padawan"; and 50
            // characters are cut to 35.
            Assert.Equal("^1Red  Name", ClientUserinfoRules.ClientCleanName("   ^1Red^0  Name"));
            Assert.Equal("a   b", ClientUserinfoRules.ClientCleanName("a      b"));
            Assert.Equal("Padawan", ClientUserinfoRules.ClientCleanName("^1^2"));
            Assert.Equal("Padawan", ClientUserinfoRules.ClientCleanName(null));
            Assert.Equal(35, ClientUserinfoRules.ClientCleanName(new string('x', 50)).Length);

            // In CTF the blue team swaps the skin for "blue"; in a team game a spectator with no
            // skin gets "red"; in FFA the model is left as it is.
            Assert.Equal("kyle/blue", ClientUserinfoRules.TeamModel("kyle/default", Jk2Team.TEAM_BLUE, Jk2Gametype.GT_CTF));
            Assert.Equal("kyle/red", ClientUserinfoRules.TeamModel("kyle", Jk2Team.TEAM_SPECTATOR, Jk2Gametype.GT_TEAM));
            Assert.Equal("kyle/default", ClientUserinfoRules.TeamModel("kyle/default", Jk2Team.TEAM_BLUE, Jk2Gametype.GT_FFA));
        }

        [Fact]
        public void TheGametypeFactoryMakesEachKnownGametypeAndFallsBackToFreeForAll()
        {
            Assert.IsType<CaptureTheFlagGametype>(GametypeFactory.Create("ctf"));
            Assert.IsType<DuelGametype>(GametypeFactory.Create(DuelGametype.k_GametypeId));
            Assert.IsType<FreeForAllGametype>(GametypeFactory.Create("FFA"));
            // "FFA" is not a known id, yet Create still returns a free-for-all gametype; an empty
            // id gives null.
            Assert.False(GametypeFactory.IsKnown("FFA"));
            Assert.Null(GametypeFactory.Create(""));
        }
    }
}
