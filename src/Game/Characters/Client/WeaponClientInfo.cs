/*
 * Holds one weapon's client presentation keys: fire and charge sounds, a muzzle effect, missile
 * effects, missile models and a missile loop sound. Each key is optional and null when not given.
 * MissilePresenter reads the missile effect, model and sound keys, taking the alt variants for
 * alt-fire.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    readonly struct WeaponClientInfo
    {
        public readonly string flashSound;
        public readonly string altFlashSound;
        public readonly string chargeSound;
        public readonly string altChargeSound;
        public readonly string muzzleEffect;
        public readonly string missileEffect;
        public readonly string altMissileEffect;
        public readonly string missileModel;
        public readonly string altMissileModel;
        public readonly string missileSound;

        /// <summary>
        /// Parameter names differ from field names: fireSound fills flashSound, stunEffect fills
        /// missileEffect, and fleshEffect fills altMissileEffect.
        /// </summary>
        public WeaponClientInfo(string fireSound = null, string altFireSound = null,
            string chargeSound = null, string altChargeSound = null, string muzzleEffect = null,
            string stunEffect = null, string fleshEffect = null, string missileModel = null,
            string missileAltModel = null, string missileSound = null)
        {
            this.flashSound = fireSound;
            this.altFlashSound = altFireSound;
            this.chargeSound = chargeSound;
            this.altChargeSound = altChargeSound;
            this.muzzleEffect = muzzleEffect;
            this.missileEffect = stunEffect;
            this.altMissileEffect = fleshEffect;
            this.missileModel = missileModel;
            this.altMissileModel = missileAltModel;
            this.missileSound = missileSound;
        }
    }
}
