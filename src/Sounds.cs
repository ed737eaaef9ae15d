/*
 * Holds the monster's shared Sound references and plays them with a temporary pitch factor.
 * TryLevelSounds fills Seal and Stash from the level's ExtractionPoint, and StampSlam too when it
 * is still unset.
 */
using System;
using UnityEngine;

namespace Huissier
{
    internal static class Sounds
    {
        public static Sound Footstep, StepClick, StampSlam, StampClick, Seal, Stash, Deposit,
            Swing, Hit, Hurt, Stun, StunOutro, Death, DeathSpark, Spawn, Notice, Tear;
        static bool levelSoundsTried;

        public static void Play(Sound s, Vector3 pos, float volume = 1f, float pitch = 1f)
        {
            if (s == null || s.Sounds == null || s.Sounds.Length == 0) return;
            var p0 = s.Pitch;
            try
            {
                // Example: with Pitch 1.2 and pitch 0.5 the sound plays at 0.6. The finally block
                // restores 1.2 even if Play throws, so repeated calls never compound.
                s.Pitch = p0 * pitch;
                s.Play(pos, volume);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Sound play failed: " + e.Message); }
            finally { s.Pitch = p0; }
        }

        /// Borrows some sounds from the level's ExtractionPoint; tried again as long as the level has none.
        public static void TryLevelSounds()
        {
            // Retries on every call until Seal is set, so a level with no ExtractionPoint, or with
            // a null sound there, is tried again later.
            if (levelSoundsTried && Seal != null) return;
            levelSoundsTried = true;
            try
            {
                var x = UnityEngine.Object.FindObjectOfType<ExtractionPoint>();
                if (x == null) { levelSoundsTried = false; return; }
                Seal = x.soundHaulDecrease;
                Stash = x.soundSuckEnd;
                if (StampSlam == null) StampSlam = x.soundTubeSlam;
            }
            catch (Exception e) { Plugin.Log.LogDebug("Level sounds: " + e.Message); }
        }
    }
}
