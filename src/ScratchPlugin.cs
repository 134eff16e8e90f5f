using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using Mirror;

namespace BWScratch
{
    /// <summary>
    /// Guid is also the Harmony instance id in Load, and Ver is printed in the load log line.
    /// </summary>
    [BepInPlugin(Guid, Name, Ver)]
    public class ScratchPlugin : BasePlugin
    {
        // ---------------------------------------------------------------- identity
        public const string Guid = "bigwalk.scratch";
        public const string Name = "Big Scratch";
        public const string Ver = "1.0.2";

        // ---------------------------------------------------------------- config
        internal static ManualLogSource L;

        internal static ConfigEntry<KeyCode> KeyScratch;
        internal static ConfigEntry<ScratchHand> Hand;
        internal static ConfigEntry<bool> BlockWhileHolding, HoldOtherArm, WakeUp, ShareWithOthers, ShowOthers;

        internal static ConfigEntry<float> HandAngle, HandElevation, Press;
        internal static ConfigEntry<float> ElbowAngle, ElbowElevation, ElbowRadius;
        internal static ConfigEntry<float> Amp, Hz, Direction, BlendIn, BlendOut, MaxReach;

        internal static ConfigEntry<bool> FaceEyes;
        internal static ConfigEntry<EyeMode> FaceMode;
        internal static ConfigEntry<float> WildChance;
        internal static ConfigEntry<EyeLook> LeftEye, RightEye;
        internal static ConfigEntry<bool> Rhythm;
        internal static ConfigEntry<EyeLook> RhythmEye;
        internal static ConfigEntry<int> RhythmEvery;

        // when looking at another player from close by, scratch THEIR bum instead of yours
        internal static ConfigEntry<bool> ScratchOthers;
        internal static ConfigEntry<float> AimAngle, Range, Reach;

        // their reaction when you scratch them
        internal static ConfigEntry<bool> Startle;
        internal static ConfigEntry<float> StartleSeconds;
        internal static ConfigEntry<bool> StartleSound;
        internal static ConfigEntry<bool> ReactEyes;

        internal static ConfigEntry<bool> DebugMarker, DebugLog;

        public override void Load()
        {
            // Set first, because every catch below logs through L.
            L = Log;

            // Renaming a section or key binds a new entry, so values users already saved under the
            // old name are no longer read.
            KeyScratch         = Config.Bind("Keys", "Scratch", KeyCode.Quote, "Hold to scratch.");
            Hand               = Config.Bind("General", "Hand", ScratchHand.Right, "Which hand scratches.");
            BlockWhileHolding  = Config.Bind("General", "BlockWhileHolding", true, "Do not scratch while holding a prop or a player.");
            HoldOtherArm       = Config.Bind("General", "HoldOtherArm", true, "Keep the other arm in its normal pose while scratching (otherwise the game leaves it hanging behind you).");
            WakeUp             = Config.Bind("General", "WakeUp", true, "Scratching counts as activity: wakes you up if asleep and keeps you awake while held.");
            ShareWithOthers    = Config.Bind("Network", "ShareWithOthers", true, "Let other players who also have this mod see you scratch (sent inside the game's own echo sync; players without the mod are unaffected).");
            ShowOthers         = Config.Bind("Network", "ShowOthers", true, "Show other players' scratches when they have the mod.");

            // AcceptableValueRange makes BepInEx clamp out-of-range values from the config file,
            // so code reading these can rely on the bounds.
            HandAngle     = Config.Bind("Hand", "Angle", 30f, new ConfigDescription("Where on the bum, in degrees: 0 = straight back, 90 = fully on the scratching side.", new AcceptableValueRange<float>(-30f, 120f)));
            HandElevation = Config.Bind("Hand", "Elevation", 25f, new ConfigDescription("Height on the bum, in degrees: 0 = centre height, 45 = upper back, -45 = lower back.", new AcceptableValueRange<float>(-80f, 80f)));
            Press         = Config.Bind("Hand", "Press", 0.35f, new ConfigDescription("How far the hand sinks into the bum: 0 = just touching, 1 = hand centre on the surface.", new AcceptableValueRange<float>(0f, 1f)));

            ElbowAngle     = Config.Bind("Elbow", "Angle", 80f, new ConfigDescription("Elbow direction, degrees: 0 = straight back, 90 = out to the side.", new AcceptableValueRange<float>(-30f, 150f)));
            ElbowElevation = Config.Bind("Elbow", "Elevation", 37f, new ConfigDescription("Elbow height, degrees above the bum centre.", new AcceptableValueRange<float>(-60f, 80f)));
            // At 1 the elbow sits at the bum surface distance. At 2.5 it is two and a half times
            // that.
            ElbowRadius    = Config.Bind("Elbow", "Radius", 2f, new ConfigDescription("Elbow distance from the bum centre, as a multiple of the bum surface distance.", new AcceptableValueRange<float>(1f, 2.5f)));

            Amp       = Config.Bind("Motion", "Amplitude", 0.035f, new ConfigDescription("Rub amplitude in metres.", new AcceptableValueRange<float>(0f, 0.15f)));
            Hz        = Config.Bind("Motion", "Speed", 4f, new ConfigDescription("Rubs per second.", new AcceptableValueRange<float>(0.5f, 12f)));
            Direction = Config.Bind("Motion", "Direction", 20f, new ConfigDescription("Rub direction, degrees: 0 = up and down, 90 = side to side.", new AcceptableValueRange<float>(0f, 90f)));
            BlendIn   = Config.Bind("Motion", "BlendIn", 0.3f, new ConfigDescription("Seconds for the hand to travel to the bum.", new AcceptableValueRange<float>(0.05f, 1.5f)));
            BlendOut  = Config.Bind("Motion", "BlendOut", 0.35f, new ConfigDescription("Seconds for the hand to travel back.", new AcceptableValueRange<float>(0.05f, 1.5f)));
            MaxReach  = Config.Bind("Motion", "MaxReach", 0.55f, new ConfigDescription("Max shoulder-to-hand distance, metres.", new AcceptableValueRange<float>(0.2f, 1f)));

            FaceEyes     = Config.Bind("Face", "Eyes", true, "Change the eyes while scratching (also what other players with the mod see).");
            FaceMode     = Config.Bind("Face", "Mode", EyeMode.Random, "Random = each press draws a look from a curated set; Fixed = always the LeftEye/RightEye/Rhythm settings below.");
            WildChance   = Config.Bind("Face", "WildChance", 0.2f, new ConfigDescription("Random mode: chance that a press draws any combination at all (Dead and Sleeping included) instead of a curated look.", new AcceptableValueRange<float>(0f, 1f)));
            LeftEye      = Config.Bind("Face", "LeftEye", EyeLook.Squint, "Fixed mode: left eye while scratching. Keep = the game's own eyes.");
            RightEye     = Config.Bind("Face", "RightEye", EyeLook.Squint, "Fixed mode: right eye while scratching. Keep = the game's own eyes.");
            Rhythm       = Config.Bind("Face", "Rhythm", true, "Fixed mode: wink in time with the rubbing, the eyes taking turns showing RhythmEye.");
            RhythmEye    = Config.Bind("Face", "RhythmEye", EyeLook.Line, "Fixed mode: the look the winking eye takes.");
            RhythmEvery  = Config.Bind("Face", "RhythmEvery", 1, new ConfigDescription("Fixed mode: swap the winking eye every this many rubs.", new AcceptableValueRange<int>(1, 4)));

            ScratchOthers = Config.Bind("Others", "ScratchOthers", true, "Scratch another player's bum instead of your own when you look at them from close by.");
            AimAngle      = Config.Bind("Others", "AimAngle", 20f, new ConfigDescription("How precisely you must look at the other player (any part of them), degrees from the centre of the screen.", new AcceptableValueRange<float>(5f, 60f)));
            Range         = Config.Bind("Others", "Range", 1f, new ConfigDescription("Max distance from your shoulder to their bum, metres.", new AcceptableValueRange<float>(0.5f, 2f)));
            Reach         = Config.Bind("Others", "Reach", 0.8f, new ConfigDescription("How far the arm may stretch when scratching someone else, metres.", new AcceptableValueRange<float>(0.3f, 1.5f)));

            Startle        = Config.Bind("Others", "Startle", true, "The scratched player's eyes go startled (the game's snatched look, SmallCircle) when the scratch starts, before the random reaction.");
            StartleSeconds = Config.Bind("Others", "StartleSeconds", 0.6f, new ConfigDescription("How long the startled eyes last, seconds.", new AcceptableValueRange<float>(0f, 2f)));
            StartleSound   = Config.Bind("Others", "StartleSound", true, "Play the game's snatched-reaction sound at the scratched player when the scratch starts.");
            ReactEyes      = Config.Bind("Others", "ReactEyes", true, "The scratched player's eyes show a random reaction while being scratched.");

            DebugMarker = Config.Bind("Debug", "Marker", false, "Show small spheres at the hand (grey) and elbow (dark) targets.");
            DebugLog    = Config.Bind("Debug", "Log", false, "Log the first frames of each scratch, all network frames and the game's own eye changes.");

            try
            {
                // The managed type must be registered with the IL2CPP runtime before AddComponent
                // can create it. If either step throws, Load still goes on to apply the patches.
                ClassInjector.RegisterTypeInIl2Cpp<ScratchBehaviour>();
                AddComponent<ScratchBehaviour>();
            }
            catch (Exception e) { L.LogError($"[BWScratch] AddComponent failed: {e}"); }

            // Each patch class is applied on its own, so one whose target cannot be found or
            // patched leaves the others working.
            Harmony h = new Harmony(Guid);
            try { h.PatchAll(typeof(ArmsLateUpdatePatch)); }
            catch (Exception e) { L.LogError($"[BWScratch] Harmony patch (arms) failed: {e}"); }
            try { h.PatchAll(typeof(SplineRefreshPatch)); }
            catch (Exception e) { L.LogError($"[BWScratch] Harmony patch (spline) failed: {e}"); }
            try { h.PatchAll(typeof(EchoCommandPatch)); }
            catch (Exception e) { L.LogError($"[BWScratch] Harmony patch (echo) failed - sharing will not work: {e}"); }
            try { h.PatchAll(typeof(EyeMoodPatch)); }
            catch (Exception e) { L.LogError($"[BWScratch] Harmony patch (eyes) failed - eyes will not change: {e}"); }
            // Only a warning, since this patch does nothing but feed the debug log.
            try { h.PatchAll(typeof(SnatchReactPatch)); }
            catch (Exception e) { L.LogWarning($"[BWScratch] Harmony patch (snatch log) failed: {e}"); }

            // Runs after all the patch attempts, so it is printed even when some of them failed.
            L.LogInfo(
                $"[BWScratch] {Ver} loaded. Hold {KeyScratch.Value} to scratch with the {Hand.Value} hand. " +
                $"share={ShareWithOthers.Value} show={ShowOthers.Value} eyes={FaceEyes.Value} mode={FaceMode.Value} wild={WildChance.Value:0.00} " +
                $"(fixed: {LeftEye.Value}/{RightEye.Value}, rhythm={Rhythm.Value} {RhythmEye.Value} every {RhythmEvery.Value}); {ScratchFace.Curated.Length} curated looks; " +
                $"others={ScratchOthers.Value} aim={AimAngle.Value:0}deg range={Range.Value:0.00}m reach={Reach.Value:0.00}m " +
                $"startle={Startle.Value} {StartleSeconds.Value:0.0}s sound={StartleSound.Value} reactEyes={ReactEyes.Value} ({ScratchFace.Reactions.Length} reactions)");
        }
    }

    // ------------------------------------------------------------ Harmony patches
    // BepInEx' prefixes and postfixes run inside the runtime method hook: an
    // exception escaping any of ours could break the game. Everything is wrapped
    // in its own try/catch here and logged once.
    [HarmonyPatch(typeof(PlayerArms), "LateUpdate")]
    internal static class ArmsLateUpdatePatch
    {
        /// <summary>
        /// Harmony matches Prefix and Postfix by method name and fills __instance by parameter
        /// name. Renaming either one stops the patch from applying, with no compile error.
        /// </summary>
        static void Prefix(PlayerArms __instance)
        {
            // The first argument to Once differs per hook ("armspre", "arms", ...), so errors from
            // each hook are kept apart.
            try { ScratchBehaviour.BeforeArmsLateUpdate(__instance); }
            catch (Exception e) { ScratchBehaviour.Once("armspre", "[BWScratch] arms prefix error: " + e); }
        }

        static void Postfix(PlayerArms __instance)
        {
            try { ScratchBehaviour.AfterArmsLateUpdate(__instance); }
            catch (Exception e) { ScratchBehaviour.Once("arms", "[BWScratch] arms postfix error: " + e); }
        }
    }

    [HarmonyPatch(typeof(LimbSpline), "Refresh")]
    internal static class SplineRefreshPatch
    {
        /// <summary>
        /// Runs after every LimbSpline.Refresh, so AfterSplineRefresh acts on the spline as the
        /// game just left it.
        /// </summary>
        static void Postfix(LimbSpline __instance)
        {
            try { ScratchBehaviour.AfterSplineRefresh(__instance); }
            catch (Exception e) { ScratchBehaviour.Once("refresh", "[BWScratch] refresh postfix error: " + e); }
        }
    }

    // PlayerNetworking.CmdSetEchoAmount(float amount): a prefix rewrites the
    // argument with ScratchNet.OnOutgoingEcho, so that its low 16 bits can carry
    // the pose frame through the game's own echo sync.
    [HarmonyPatch(typeof(PlayerNetworking), "CmdSetEchoAmount")]
    internal static class EchoCommandPatch
    {
        /// <summary>
        /// __0 is the first argument, matched by position. Because it is ref, the value assigned
        /// here is what the game sends.
        /// </summary>
        static void Prefix(PlayerNetworking __instance, ref float __0)
        {
            // If OnOutgoingEcho throws, the assignment never happens and the original amount goes
            // out unchanged.
            try { __0 = ScratchNet.OnOutgoingEcho(__instance, __0); }
            catch (Exception e) { ScratchBehaviour.Once("echopre", "[BWScratch] echo prefix error: " + e); }
        }
    }

    // PlayerEyes.SetEyeMood: while scratching we choose the eyes. Prefix-only.
    [HarmonyPatch(typeof(PlayerEyes), "SetEyeMood", new Type[] { typeof(PlayerEyeMood), typeof(PlayerEyeMood) })]
    internal static class EyeMoodPatch
    {
        // The explicit parameter types select the two-mood overload of SetEyeMood. Both moods are
        // ref so they can be replaced before the original method runs.
        static void Prefix(PlayerEyes __instance, ref PlayerEyeMood __0, ref PlayerEyeMood __1)
        {
            // On an exception the moods pass through as the game chose them.
            try { ScratchFace.OnSetEyeMood(__instance, ref __0, ref __1); }
            catch (Exception e) { ScratchBehaviour.Once("eyepre", "[BWScratch] eye prefix error: " + e); }
        }
    }

    // PlayerHands.ReactSnatched plays the game's snatched reaction. Postfix only,
    // for the debug log.
    [HarmonyPatch(typeof(PlayerHands), "ReactSnatched")]
    internal static class SnatchReactPatch
    {
        static void Postfix(PlayerHands __instance)
        {
            try
            {
                // Returns before touching the instance, so with logging off this postfix does
                // nothing else.
                if (!ScratchPlugin.DebugLog.Value) return;
                string who = "?";
                // Own try, so a failed name lookup leaves who as "?" and the line is still logged.
                try
                {
                    PlayerCharacter pc = __instance.playerCharacter;
                    if (pc != null) who = ScratchBehaviour.NameOf(pc);
                }
                catch { }
                ScratchPlugin.L.LogInfo($"[BWScratch] eyes {who}: snatch reaction played f{Time.frameCount} (watch the next 'game set' lines)");
            }
            catch (Exception e) { ScratchBehaviour.Once("snatchlog", "[BWScratch] snatch log error: " + e); }
        }
    }
}
