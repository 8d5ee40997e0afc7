/*
 * Holds one player's force-power selection for the menu: a rank, a side and one level per power,
 * plus the points spent and still free. Configurations come in as "rank-side-digits" strings
 * through UpdateForcePowers, or through the legalizer in ReadLegalForce and ForceConfigHandle.
 * They go out through UpdateClientForcePowers. Key handlers change one level or the side, and the
 * successful paths end in UpdateForceUsed, which resets ForceRank to MaxRank and charges every
 * level again against the table's mastery points. Any change sets TouchedForce, and
 * UpdateClientForcePowers clears it.
 */
using System;
using System.Text;

using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// Der wählbare Analogsatz des Grund-MP: Rangsystem (0–7), Seite und ein Rang je Macht.
    /// </summary>
    public sealed class ForceConfiguration
    {
        /// <summary>
        /// Used when the caller passes no rank; ClampRank keeps 6 unchanged.
        /// </summary>
        public const int k_DefaultMaxForceRank = 6;
        /// <summary>
        /// Slot index handed to the legalizer; ForceConfigHandle treats the literal index 0 as this
        /// same custom slot.
        /// </summary>
        public const int k_CustomTemplateIndex = 0;

        /// <summary>
        /// Size of both rank arrays, indexed by (int) ForcePower, so every power cast must fall in
        /// 0..17.
        /// </summary>
        private const int k_PowerCount = 18;
        /// <summary>
        /// Caps how many characters TryReadNumber scans for a single field before it stops.
        /// </summary>
        private const int k_MaxForceStringLength = 255;
        /// <summary>
        /// Separates the rank, side and digit fields, giving a prefix such as "6-1-".
        /// </summary>
        private const char k_FieldSeparator = '-';

        private readonly ForcePowerTable m_Table;
        private readonly ForcePowerLegalizer m_Legalizer;

        /// <summary>
        /// Current level per power; after UpdateForceUsed each entry lies in 0..3.
        /// </summary>
        private readonly int[] m_ForcePowersRank = new int[k_PowerCount];
        /// <summary>
        /// Saved custom slot, together with m_CustRank and m_CustSide: written when
        /// ForceConfigHandle leaves index 0 and copied back when it returns there.
        /// </summary>
        private readonly int[] m_CustPowersRank = new int[k_PowerCount];

        private int m_CustRank;
        private int m_CustSide;

        /// <summary>
        /// Rang des Macht-Nutzers.
        /// </summary>
        public int ForceRank { get; private set; }

        /// <summary>
        /// Größtmöglicher Rang, zwischen 1 und 7.
        /// </summary>
        public int MaxRank { get; private set; }

        /// <summary>
        /// Verbrauchte Meisterschaftspunkte.
        /// </summary>
        public int ForceUsed { get; private set; }

        /// <summary>
        /// Noch verfügbare Form-Meisterschaftspunkte (MEP).
        /// </summary>
        public int ForceAvailable { get; private set; }

        /// <summary>
        /// Gesetzt, sobald die Konfiguration verändert wurde; UpdateClientForcePowers setzt es zurück.
        /// </summary>
        public bool TouchedForce { get; private set; }

        /// <summary>
        /// Wahr, falls der Server freie Schwerter gewährt.
        /// </summary>
        public bool FreeSaber { get; set; }

        /// <summary>
        /// Spielerseite: 0 = ungültig, 1 = Hell, 2 = Dunkel. Auf 1 setzen = Menü-Vorbelegung.
        /// </summary>
        public int ForceSide { get; private set; } = 1;

        /// <summary>
        /// A null table throws. ResetPowers sets TouchedForce, so it is cleared afterwards and a
        /// new object starts as unchanged.
        /// </summary>
        public ForceConfiguration(ForcePowerTable table, int maxRank = k_DefaultMaxForceRank)
        {
            m_Table = table ?? throw new ArgumentNullException("table");
            m_Legalizer = new ForcePowerLegalizer(table);

            MaxRank = ClampRank(maxRank);
            ResetPowers();
            TouchedForce = false;
        }

        public int ForcePowersRank(ForcePower power) { return m_ForcePowersRank[(int) power]; }

        /// <summary>
        /// Gehört die Kraftmacht zur hellen (1) oder dunklen (2) Seite — für die Einfärbung der Sprites.
        /// </summary>
        public int ForcePowerDarkLight(ForcePower power) { return m_Table.ForcePowerDarkLight(power); }

        /// <summary>
        /// Cost of buying exactly this level. Level 1 of saber attack or defend costs 0 with
        /// FreeSaber and 1 without it; every other case comes from the table.
        /// </summary>
        public int BgForcePowerCost(ForcePower power, int level)
        {
            if (level == 1 && (power == ForcePower.FP_SABERATTACK || power == ForcePower.FP_SABERDEFEND))
            {
                return FreeSaber ? 0 : 1; // erste Schwertstufe kostet 1 Punkt, sofern nicht frei
            }

            return m_Table.BgForcePowerCost(power, level);
        }

        /// <summary>
        /// A side-bound power is only selectable on that side, and saber defend and throw also need
        /// saber attack at level 1 or higher.
        /// </summary>
        public bool IsPowerSelectable(ForcePower power)
        {
            int side = m_Table.ForcePowerDarkLight(power);     // 0 = überall wählbar

            if (side != 0 && ForceSide != side)
            {
                return false;
            }

            return !(power == ForcePower.FP_SABERDEFEND || power == ForcePower.FP_SABERTHROW)
                || m_ForcePowersRank[(int) ForcePower.FP_SABERATTACK] >= 1;
        }

        /// <summary>
        /// Levels below this can't be lowered. Jump is always held at 1, and the two saber skills
        /// are held at 1 only while FreeSaber is set.
        /// </summary>
        public int MinimumRank(ForcePower power)
        {
            return power == ForcePower.FP_LEVITATION || (FreeSaber && (power == ForcePower.FP_SABERATTACK || power == ForcePower.FP_SABERDEFEND)) ? 1 : 0;
        }

        /* -------------------------------------------------- sequence -------------------------------------------------- */

        /// <summary>
        /// Clears the flag and returns the formatted client force configuration.
        /// </summary>
        public string UpdateClientForcePowers()
        {
            TouchedForce = false;
            return FormatForcePowers();
        }

        /// <summary>
        /// Reads the player's JA force configuration.
        /// ForceSide comes back 0 if corrupt, and the configuration is then reset to useable values.
        /// </summary>
        public bool UpdateForcePowers(string forcePowers)
        {
            // Cleared first so that any parse failure, or an empty string that is never parsed,
            // reports as unusable.
            ForceSide = 0;

            if (!string.IsNullOrEmpty(forcePowers))
            {
                ParseForcePowers(forcePowers);
            }

            bool isUseable = ForceSide != 0;

            // Fallback for unusable input: light side with each power at its minimum level.
            if (!isUseable)
            {
                ForceSide = 1;
                ForceRank = 1;

                for (int i = 0; i < k_PowerCount; i++)
                {
                    m_ForcePowersRank[i] = MinimumRank((ForcePower) i);
                }
            }

            // Recomputes the points and also overwrites the ForceRank set above with MaxRank.
            UpdateForceUsed();
            return isUseable;
        }

        /// <summary>
        /// Makes sure the ForceUsed-field contains the right value.
        /// Each level costs what the force table says. Saber offence & defense cost less if the server grants it.
        /// Also writes ForceAvailable, the force mastery points (how many you can spend).
        /// </summary>
        public void UpdateForceUsed()
        {
            // Every recount starts from the full budget of MaxRank, so ForceRank always ends equal
            // to MaxRank here.
            ForceRank = MaxRank;
            ForceUsed = 0;
            ForceAvailable = m_Table.ForceMasteryPoints(ForceRank);

            // Jump is raised before charging; ChargePower then treats its first level as free.
            RaiseToLevelOne(ForcePower.FP_LEVITATION);

            if (FreeSaber)
            {
                RaiseToLevelOne(ForcePower.FP_SABERATTACK);
                RaiseToLevelOne(ForcePower.FP_SABERDEFEND);
            }
            else if (m_ForcePowersRank[(int) ForcePower.FP_SABERATTACK] < 1) // noch keine Schwertkraft -> kein Abwehr-/Wurf-Rang
            {
                m_ForcePowersRank[(int) ForcePower.FP_SABERDEFEND] = 0;
                m_ForcePowersRank[(int) ForcePower.FP_SABERTHROW] = 0;
            }

            // Levels are clamped to 0..3 and charged in index order, so when points run short the
            // lower-indexed powers keep their levels and later ones are cut.
            for (int power = 0; power < k_PowerCount; power++)
            {
                m_ForcePowersRank[power] = Math.Min(Math.Max(m_ForcePowersRank[power], 0), 3);
                ChargePower((ForcePower) power);
            }
        }

        /// <summary>
        /// Legalizes the current configuration and reads it back.
        /// Returns true if the configuration had to be corrected.
        /// </summary>
        public bool ReadLegalForce(Jk2Gametype gametype, int forceTeam)
        {
            string forcePowers = FormatForcePowers();
            // The legalizer returns false when it had to change the string, so the negation yields
            // true for a correction.
            bool wasCorrected = !m_Legalizer.LegalizedForcePowers(ref forcePowers, MaxRank, FreeSaber, forceTeam, gametype, k_CustomTemplateIndex);
            // Reading with rejectHigherRank false clamps the rank to 0..7 instead of discarding
            // the whole string.
            ReadLegalizedConfig(forcePowers, rejectHigherRank: false);

            if (wasCorrected)
            {
                TouchedForce = true;
            }

            return wasCorrected;
        }

        public bool RankChange(int maxRank, Jk2Gametype gametype, int forceTeam)
        {
            // A new rank changes the budget, so the current choice is legalized again and then
            // recounted.
            MaxRank = ClampRank(maxRank);
            ForceRank = MaxRank;

            bool ret = ReadLegalForce(gametype, forceTeam);
            UpdateForceUsed();
            return ret;
        }

        /// <summary>
        /// Eingabetaste: Seitenwechsel einlesen und ihn sofort in der Vorschau zeigen.
        /// </summary>
        public bool ForceSideHandleKey(int forceTeam)
        {
            // Any nonzero forceTeam blocks the switch and leaves everything unchanged.
            if (forceTeam != 0)
            {
                return false;
            }

            // Toggles 1 and 2; a side of 0 becomes 2.
            ForceSide = ForceSide == 1 ? 2 : 1;

            // Gegenpartei-Kräfte im Zwischenschritt auf 0, sonst zählt die verbrauchte Punktzahl
            // noch die abgewählten Kräfte.
            for (int i = 0; i < k_PowerCount; i++)
            {
                int darklight = m_Table.ForcePowerDarkLight((ForcePower) i);
                if (darklight != 0 && ForceSide != darklight)
                {
                    m_ForcePowersRank[i] = 0;
                }
            }

            UpdateForceUsed();
            TouchedForce = true;
            return true;
        }

        public bool ForcePowerRankHandleKey(ForcePower forcepower, bool lower)
        {
            if (!IsPowerSelectable(forcepower))
            {
                return false;
            }

            int idx = (int) forcepower;

            if (lower) // verringere den Macht-Rang
            {
                // Lowering stops at MinimumRank, for example jump can't drop below 1.
                if (m_ForcePowersRank[idx] <= MinimumRank(forcepower))
                {
                    return false;
                }

                int currentRank = m_ForcePowersRank[idx];
                // The refund is the cost of the level being given up, so lowering from 2 refunds
                // the level-2 cost.
                ForceUsed -= BgForcePowerCost(forcepower, currentRank);
                ForceAvailable += BgForcePowerCost(forcepower, currentRank);
                m_ForcePowersRank[idx]--;
            }
            else // erhöhe den Macht-Rang
            {
                // Level 3 is the highest level any power can reach.
                if (m_ForcePowersRank[idx] >= 3)
                {
                    return false;
                }

                int nextRank = m_ForcePowersRank[idx] + 1;

                // The next level is bought only if its cost fits. For example, with 2 points left
                // and a level costing 3, the key is refused.
                if (BgForcePowerCost(forcepower, nextRank) > ForceAvailable)
                {
                    return false; // können wir uns diesen Rang leisten?
                }

                ForceUsed += BgForcePowerCost(forcepower, nextRank);
                ForceAvailable -= BgForcePowerCost(forcepower, nextRank);
                m_ForcePowersRank[idx] = nextRank;
            }

            // The incremental adjustment above is recomputed from scratch here, which also drops
            // the levels of any other powers that no longer fit.
            UpdateForceUsed();
            TouchedForce = true;
            return true;
        }

        /// <summary>
        /// Besorgt sich Kräfte aus der Vorlagen-Auswahl.
        /// Von Vorlage zu Vorlage muss unbearbeitet gespeichert sein, sonst gehen die Änderungen verloren.
        /// </summary>
        public void ForceConfigHandle(int oldindex, int newindex, string fcfBuffer, Jk2Gametype gametype, int forceTeam)
        {
            // Leaving the custom slot saves its levels, rank and side before a template replaces
            // them.
            if (oldindex == 0) // Benutzerkraft sichern
            {
                Array.Copy(m_ForcePowersRank, m_CustPowersRank, k_PowerCount);
                m_CustRank = ForceRank;
                m_CustSide = ForceSide;
            }

            // Entering the custom slot restores what was saved the last time index 0 was left.
            if (newindex == 0) // "Benutzerkraft"
            {
                TouchedForce = true;
                Array.Copy(m_CustPowersRank, m_ForcePowersRank, k_PowerCount);
                ForceRank = m_CustRank;
                ForceSide = m_CustSide;
                UpdateForceUsed();
            }
            else if (!string.IsNullOrEmpty(fcfBuffer)) // Vorlage anwenden
            {
                // The return value is ignored here; only the legalized buffer is read.
                m_Legalizer.LegalizedForcePowers(ref fcfBuffer, MaxRank, FreeSaber, forceTeam, gametype, k_CustomTemplateIndex);
                // With rejectHigherRank true, a template whose rank is above MaxRank or negative
                // leaves the current configuration untouched.
                ReadLegalizedConfig(fcfBuffer, rejectHigherRank: true);
            }
        }

        /// <summary>
        /// Einsteigerkonfiguration: Sprung 1, Schwertangriff 1, Schwertabwehr 1.
        /// </summary>
        public void ResetPowers()
        {
            // Resets to the starter set: jump, saber attack and saber defend at 1, everything else
            // at 0.
            Array.Clear(m_ForcePowersRank, 0, k_PowerCount);
            m_ForcePowersRank[(int) ForcePower.FP_LEVITATION] = 1;
            m_ForcePowersRank[(int) ForcePower.FP_SABERATTACK] = 1;
            m_ForcePowersRank[(int) ForcePower.FP_SABERDEFEND] = 1;

            UpdateForceUsed();
            TouchedForce = true;
        }

        /* -------------------------------------------------- helper(s) -------------------------------------------------- */

        private void ChargePower(ForcePower power) // abkassieren für die gekaufte Kraft
        {
            // Walks the levels the power already holds and charges each one. The free first level
            // of a power whose minimum is 1 is skipped.
            int power_int = (int) power;

            for (int rank = 1; rank <= m_ForcePowersRank[power_int]; rank++)
            {
                if (rank == 1 && MinimumRank(power) == 1) // ist die Kraft freigeschaltet
                {
                    continue;
                }

                int cost = BgForcePowerCost(power, rank);

                // At the first level that can't be paid, the power is cut back to the last paid
                // level. For example, with level 3 held but the level-2 cost unaffordable, it
                // drops to 1.
                if (cost > ForceAvailable)
                {
                    m_ForcePowersRank[power_int] = rank - 1;
                    break;
                }

                ForceUsed += cost;
                ForceAvailable -= cost;
            }
        }

        /// <summary>
        /// Rebuilds the levels from a legalized string by buying each digit's level in turn. The
        /// first two fields give the rank and the side, and each later character gives one power's
        /// level.
        /// </summary>
        private void ReadLegalizedConfig(string config, bool rejectHigherRank)
        {
            int position = 0;
            int ranking = ForcePowerLegalizer.Atoi(ForcePowerLegalizer.ReadField(config, ref position));

            if (rejectHigherRank)
            {
                // Out-of-range rank in reject mode: returns before anything is changed.
                if (ranking > MaxRank || ranking < 0)
                {
                    return;
                }
            }
            else
            {
                // Non-reject mode clamps the rank instead, so 9 becomes 7 and -1 becomes 0.
                ranking = Math.Min(Math.Max(ranking, 0), 7);
            }

            ForceRank = ranking;
            ForceSide = ForcePowerLegalizer.Atoi(ForcePowerLegalizer.ReadField(config, ref position));

            // A side other than 1 or 2 falls back to light and returns with the old levels kept
            // and not recounted.
            if (ForceSide != 1 && ForceSide != 2)
            {
                ForceSide = 1;
                return;
            }

            // Levels and points restart from zero so BuyPower can charge each digit against the
            // rank's full budget.
            Array.Clear(m_ForcePowersRank, 0, k_PowerCount);
            ForceUsed = 0;
            ForceAvailable = m_Table.ForceMasteryPoints(ForceRank);
            TouchedForce = true;

            // Reads at most 18 digits, starting right after the side field; a shorter string
            // leaves the remaining powers at 0.
            for (int power = 0; power < k_PowerCount && position < config.Length; power++, position++)
            {
                BuyPower((ForcePower) power, ParseLevel(config[position]));
            }

            // The minimum levels are applied after buying, and UpdateForceUsed then charges
            // everything again in index order.
            RaiseToLevelOne(ForcePower.FP_LEVITATION);

            if (FreeSaber)
            {
                RaiseToLevelOne(ForcePower.FP_SABERATTACK);
                RaiseToLevelOne(ForcePower.FP_SABERDEFEND);
            }

            UpdateForceUsed();
        }

        private void BuyPower(ForcePower power, int forcePowerRank)
        {
            // Digits above 3 buy nothing at all rather than being capped.
            if (forcePowerRank > 3)
            {
                return;
            }

            int side = m_Table.ForcePowerDarkLight(power);
            // Powers of the other side are skipped even if the string lists them.
            if (side != 0 && side != ForceSide)
            {
                return;
            }

            for (int rank = 1; rank <= forcePowerRank; rank++)
            {
                int cost = BgForcePowerCost(power, rank);

                // Buying stops at the first unaffordable level, so the power keeps only the levels
                // already paid for.
                if (cost > ForceAvailable)
                {
                    break;
                }

                ForceUsed += cost;
                ForceAvailable -= cost;
                m_ForcePowersRank[(int) power]++;
            }
        }

        /// <summary>
        /// Fills ForceRank, ForceSide and the levels from a client string. ForceSide is set to 0 on
        /// any missing separator or when fewer than 18 digits follow.
        /// </summary>
        private void ParseForcePowers(string forcePowers)
        {
            for (int position = 0; position < forcePowers.Length; position++)
            {
                if (!TryReadNumber(forcePowers, ref position, out int ranking))
                {
                    ForceSide = 0;
                    return;
                }

                // The rank is capped at MaxRank, so "7-..." with MaxRank 6 reads as rank 6.
                ForceRank = Math.Min(ranking, MaxRank);

                if (!TryReadNumber(forcePowers, ref position, out int forceSide))
                {
                    ForceSide = 0;
                    return;
                }

                ForceSide = forceSide;

                int power = 0;

                for (; position < forcePowers.Length && power < k_PowerCount; power++, position++)
                {
                    // Each level is raised to at least its minimum, so a '0' for jump reads as 1.
                    m_ForcePowersRank[power] = Math.Max(ParseLevel(forcePowers[position]), MinimumRank((ForcePower) power));
                }

                // Fewer than 18 level characters makes the whole string unusable.
                if (power < k_PowerCount)
                {
                    ForceSide = 0;
                    return;
                }
            }
        }

        /// <summary>
        /// Scans one field up to the separator, the string end or 255 characters, and leaves
        /// position just past the separator. For "5-1-..." from 0 it reads "5", returns true and
        /// leaves position at 2.
        /// </summary>
        private static bool TryReadNumber(string text, ref int position, out int value)
        {
            int start = position;

            while (position < text.Length && text[position] != k_FieldSeparator && position - start < k_MaxForceStringLength)
            {
                position++;
            }

            // A field ended by the string end instead of a separator counts as malformed.
            bool hasSeparator = position < text.Length && text[position] == k_FieldSeparator;
            value = ForcePowerLegalizer.Atoi(text.Substring(start, position - start));
            position++;

            return hasSeparator;
        }

        /// <summary>
        /// Maps a digit to its value and any other character to 0, so '3' gives 3 and 'x' gives 0.
        /// </summary>
        private static int ParseLevel(char character)
        {
            return character >= '0' && character <= '9' ? character - '0' : 0;
        }

        /// <summary>
        /// Only raises the level; a level already at 1 or above is kept.
        /// </summary>
        private void RaiseToLevelOne(ForcePower power)
        {
            if (m_ForcePowersRank[(int) power] < 1)
            {
                m_ForcePowersRank[(int) power] = 1;
            }
        }

        /// <summary>
        /// Writes rank, side and then each level digit with no separators, for example "6-1-"
        /// followed by 18 digits.
        /// </summary>
        private string FormatForcePowers()
        {
            var builder = new StringBuilder(24);
            builder.Append(ForceRank).Append(k_FieldSeparator).Append(ForceSide).Append(k_FieldSeparator);

            for (int rank = 0; rank < k_PowerCount; rank++)
            {
                builder.Append(m_ForcePowersRank[rank]);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Non-positive or too-large ranks become 7, so 0 and 9 both give 7, while 6 stays 6.
        /// </summary>
        private static int ClampRank(int maxRank)
        {
            return maxRank <= 0 || maxRank > 7 ? 7 : maxRank;
        }
    }
}
