/*
 * Sets up a BepInEx plugin that binds every tunable of the mod to the config file, applies all
 * Harmony patches in the assembly, and hosts the mod's runtime components on one hidden object
 * that survives scene loads. The Plugin class exposes its config entries as static fields, so any
 * patch or component can read the current value through .Value without holding a reference to the
 * plugin. Awake must bind those entries before the patches and components start, because both read
 * them. Hotkeys polls the config file for edits and handles the debug keys and the give-items key.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using I2.Loc;
using PerfectRandom.Sulfur.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SulfurBizarre
{
    /// <summary>
    /// The same Guid constant serves as the BepInEx plugin id and, in Awake, as the Harmony
    /// instance id, so the plugin and its patches share one identifier.
    /// </summary>
    [BepInPlugin(Guid, "SULFUR Bizarre", "0.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "brivotra.sulfurbizarre";
        /// <summary>
        /// Set first thing in Awake. Components and patches log through it, so it is null until
        /// Awake has run.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Hotkeys reaches the ConfigFile through this static to read its path and reload it. Awake
        /// assigns it before adding that component.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// The entries below are bound in Awake, not at declaration, so every one stays null until
        /// Awake runs. Code reading them earlier would throw.
        /// </summary>
        internal static ConfigEntry<float> ExtraJumps;
        internal static ConfigEntry<float> MandomSeconds;
        internal static ConfigEntry<float> LoveTrainPillarAlpha, LoveTrainPillarRadius;
        internal static ConfigEntry<int> LoveTrainPillars;
        internal static ConfigEntry<bool> DamageLog;
        /// <summary>
        /// King Crimson's tunables: chop and gut punch damage, swing lengths, chop rate, the stun
        /// at the end of Time Erasure, and Epitaph's cooldown. For example, ChopsPerSecond 3 means
        /// a chop every third of a second while fire is held.
        /// </summary>
        internal static ConfigEntry<float> KCChop, KCGutPunch, KCChopRate, KCEraseStun, KCEpitaphCooldown, KCChopLength, KCGutLength;
        internal static ConfigEntry<bool> InfiniteQuickSlots;
        internal static ConfigEntry<Key> GiveKey;
        internal static ConfigEntry<bool> DumpPrefabs;
        internal static ConfigEntry<string> SteelBallBase;
        internal static ConfigEntry<Vector3> HeldBallOffset;
        internal static ConfigEntry<float> PalmAlong, PalmOut, FingerCurl;
        internal static ConfigEntry<float> BallSize;
        internal static ConfigEntry<float> HandSide, HandDown, HandForward;
        internal static ConfigEntry<bool> PalmFlip;
        internal static ConfigEntry<string> ArmPoseFrom;
        internal static ConfigEntry<float> RefLift;
        internal static ConfigEntry<float> ForearmRoll;
        internal static ConfigEntry<float> ThrowReleaseDelay;
        internal static ConfigEntry<float> HexDown, HexIn, BlockSpread;
        internal static ConfigEntry<float> ThumbCurl, ThumbAcross;
        internal static ConfigEntry<float> StandArmRoll, StandHandReach, StandArmThickness, StandFistSize, StandHandRoll, KCHandRoll;
        internal static ConfigEntry<float> TuskFingerPitch, TuskFingerIn, TuskFingerSpread, TuskFingerCurl, TuskThumbSpread, NailBack, NailUp, BarrageRate, BarrageDamage, PunchUpper, PunchFore, PunchReach, PunchLunge;
        internal static ConfigEntry<int> BarrageGhosts;
        /// <summary>
        /// Debug keys. Awake gives each one the default Key.None through Unbound, so a key does
        /// nothing until a key is set in the config file.
        /// </summary>
        internal static ConfigEntry<Key> TestFireKey, TestAbilityKey, TestSpawnKey, TestGodKey;
        internal static ConfigEntry<string> TestEnemy;
        internal static ConfigEntry<float> TestSpawnDistance;
        internal static ConfigEntry<float> TuskAimDistance, TuskThumbBend, TuskThumbCurl, TuskHandTilt, NailFaceYou, NailWobble;
        internal static ConfigEntry<string> MirrorLeftArm;
        internal static ConfigEntry<float> TuskHandSide, TuskHandDown, TuskHandForward, NailDiscSize;
        internal static ConfigEntry<float> StandHandSide, StandHandDown, StandHandForward;
        /// <summary>
        /// Per-act nail damage, ability cooldowns and durations, and wormhole movement settings for
        /// the stands, all bound in Awake.
        /// </summary>
        internal static ConfigEntry<float> Nail1, Nail2, Nail3, NailCutter, WormholeCooldown, InfiniteRotation, LoveTrainCooldown, LoveTrainDuration, WormholeSpeed, SawDamage, SawSize, WormholeEyeHeight;
        internal static ConfigEntry<bool> StandUpperArm, HitchLog;
        internal static ConfigEntry<float> StandVolume;
        internal static ConfigEntry<bool> HandShots, PalmUpAtRest;
        internal static ConfigEntry<Key> HandShotKey, ReloadKey;
        internal static ConfigEntry<string> SteelBallBone;
        internal static ConfigEntry<float> ThrowSpeed, ThrowRange, ThrowDamageMultiplier, ThrowAimAssistAngle;
        internal static ConfigEntry<bool> ThrowPierces;
        /// <summary>
        /// SpinTickMultiplier is bound to the key "SpinTickMultiplierOld" and is a multiplier of
        /// melee damage. The flat per-tick value is SpinTick, and that one uses the key
        /// "SpinTickDamage".
        /// </summary>
        internal static ConfigEntry<float> ChargedDamageMultiplier, SpinTickMultiplier, SpinDuration;
        /// <summary>
        /// Flat damage values for the steel ball's regular throw, its charged throw, and each Spin
        /// tick. The multiplier entries above them are bound separately under their own keys.
        /// </summary>
        internal static ConfigEntry<float> ThrowDamage, ChargedDamage, SpinTick;
        internal const bool Public = true;

        /// <summary>
        /// Binds every entry, then patches and spawns the components. If a key already exists in
        /// the config file, Bind returns the saved value rather than the default given here.
        /// </summary>
        void Awake()
        {
            // Log and Instance are assigned before anything else, because the components added
            // below use both of them from their first Update.
            Log = base.Logger;
            Instance = this;
            // Each Bind call takes a section, a key, a default and a description. Renaming a
            // section or key starts a new entry at its default, and the old value stays behind in
            // the file unused.
            KCChop = Config.Bind("KingCrimson", "ChopDamage", 120f, "King Crimson: damage of each chop.");
            KCGutPunch = Config.Bind("KingCrimson", "GutPunchDamage", 400f, "King Crimson: damage of every fourth hit, the gut punch.");
            KCChopRate = Config.Bind("KingCrimson", "ChopsPerSecond", 3f, "King Crimson: chops per second while fire is held.");
            KCChopLength = Config.Bind("KingCrimson", "ChopSwingSeconds", 0.5f, "King Crimson: how long one chop's swing takes (raise, slice, recover).");
            KCGutLength = Config.Bind("KingCrimson", "GutPunchSwingSeconds", 0.95f, "King Crimson: how long the gut punch takes (draw back, thrust, hold, recover).");
            KCEraseStun = Config.Bind("KingCrimson", "EraseEndStun", 1.5f, "King Crimson: how long enemies are stunned when Time Erasure ends.");
            KCEpitaphCooldown = Config.Bind("KingCrimson", "EpitaphCooldown", 10f, "King Crimson: seconds between hits Epitaph skips.");
            // An int entry. A fractional value typed into the file cannot be parsed into it.
            LoveTrainPillars = Config.Bind("D4C", "LoveTrainPillars", 6, "D4C: how many gold pillars circle you during Love Train.");
            LoveTrainPillarAlpha = Config.Bind("D4C", "LoveTrainPillarOpacity", 0.12f, "D4C: how see-through the pillars are (0 invisible .. 1 solid).");
            LoveTrainPillarRadius = Config.Bind("D4C", "LoveTrainPillarRadius", 2.2f, "D4C: how far from you the pillars circle, metres.");
            DamageLog = Config.Bind("Debug", "DamageLog", false, "Log how much health the mod's hits actually take off (checking damage).");
            HitchLog = Config.Bind("Debug", "HitchLog", false, "Log frames longer than a quarter second (lag hunting; at most 120 lines a session).");
            StandVolume = Config.Bind("Stands", "SoundVolume", 1f, "Volume of the stands' sounds (nail shots, punches, chops, abilities).");
            MandomSeconds = Config.Bind("Items", "MandomRewindSeconds", 6f, "Mandom: how far back time goes when your health reaches zero.");
            ExtraJumps = Config.Bind("Items", "DoubleJumpShoesJumps", 0f, "Extra air jumps each pair of double jump shoes gives (stacks with a second pair). Applied at load. 0 leaves the game's own value.");
            InfiniteQuickSlots = Config.Bind("Consumables", "InfiniteQuickSlots", false, "Food, drinks and other consumables used from the quick-use slots are never used up.");
            GiveKey = Config.Bind("Items", "GiveKey", Key.F8, "Puts the mod's items (steel ball, stands) in your backpack.");
            DumpPrefabs = Config.Bind("Debug", "DumpPrefabs", false, "Log the base weapons' object trees (for fitting the models).");
            SteelBallBase = Config.Bind("SteelBall", "BaseWeapon", "Weapon_Sai", "The game's melee weapon the steel ball copies (moves, damage, block). An ItemIds name, e.g. Weapon_Katana, Weapon_Wakizashi, Weapon_Sai.");
            SteelBallBone = Config.Bind("SteelBall", "HandBone", "Wrist.R", "Bone the ball is held in: its exact name, or parts of its name comma separated.");
            ArmPoseFrom = Config.Bind("SteelBall", "ArmPoseFrom", "Weapon_StarAndWitness", "The weapon whose idle arm pose the hands start from (the dual pistols show both hands). Empty: use HandSide/HandDown/HandForward.");
            PalmUpAtRest = Config.Bind("SteelBall", "PalmUpAtRest", false, "At rest the hands turn palm up with the ball resting on the palm (off: the dual pistols' grip).");
            StandArmRoll = Config.Bind("Stands", "ArmRoll", 0f, "Degrees the stand's arm pieces turn round the arm (fitting them to the player's arms).");
            // Unbound throws away the suggested key, so this and the other debug keys default to
            // no key.
            TestFireKey = Config.Bind("Debug", "TestFireKey", Unbound(Key.F6), "Hold: fires the stand (testing without a mouse).");
            TestAbilityKey = Config.Bind("Debug", "TestAbilityKey", Unbound(Key.F7), "Press/hold: the stand's ability (testing without a mouse).");
            TestSpawnKey = Config.Bind("Debug", "TestSpawnKey", Unbound(Key.F11), "Spawns an enemy a few metres ahead (testing).");
            TestGodKey = Config.Bind("Debug", "TestGodModeKey", Unbound(Key.F12), "Toggles god mode (testing).");
            TestSpawnDistance = Config.Bind("Debug", "TestSpawnDistance", 2.5f, "Metres ahead the test enemy appears.");
            // An empty string here has its own meaning, as the description explains, so leaving
            // this entry blank is a deliberate choice rather than a missing value.
            TestEnemy = Config.Bind("Debug", "TestEnemy", "", "Part of the unit name to spawn with the test key (empty: cycle through Corrupted/Condemned units).");
            StandHandSide = Config.Bind("Stands", "HandSide", 0.16f, "Arm stands: how far each fist is held to its side, metres from the camera.");
            StandHandDown = Config.Bind("Stands", "HandDown", 0.17f, "Arm stands: how far below the camera the fists are held.");
            StandHandForward = Config.Bind("Stands", "HandForward", 0.34f, "Arm stands: how far ahead the fists are held.");
            TuskAimDistance = Config.Bind("Tusk", "FingerAimDistance", 2.5f, "Tusk 1-3: the fingers point at a spot this far ahead of you, metres (nearer: they turn in more).");
            NailFaceYou = Config.Bind("Tusk", "NailFaceYou", 0f, "Tusk 1-3: how far the fingertip nails turn from facing down the finger (0) toward facing you (1).");
            NailWobble = Config.Bind("Tusk", "NailWobble", 18f, "Tusk 1-3: degrees the spinning fingertip nails wobble.");
            TuskHandTilt = Config.Bind("Tusk", "HandTilt", 0f, "Tusk 1-3: degrees the palms tilt from facing the floor (0) toward facing each other (90).");
            TuskFingerPitch = Config.Bind("Tusk", "FingerPitch", 0.45f, "Tusk 1-3: how far the fingers dip down (negative) or tip up from straight ahead (live).");
            TuskFingerIn = Config.Bind("Tusk", "FingerIn", 0.3f, "Tusk 1-3: how far the fingers turn in toward the middle of the screen (live).");
            TuskFingerSpread = Config.Bind("Tusk", "FingerSpread", 9f, "Tusk 1-3: degrees each finger splays off the middle finger (the little finger twice) (live).");
            TuskFingerCurl = Config.Bind("Tusk", "FingerCurl", 8f, "Tusk 1-3: degrees each finger joint relaxes toward the palm (live).");
            TuskThumbSpread = Config.Bind("Tusk", "ThumbSpread", 35f, "Tusk 1-3: degrees the thumb sits out from the middle finger, pointing ahead (live).");
            NailBack = Config.Bind("Tusk", "NailBack", 0.1f, "Tusk 1-3: how far back from the fingertip the nail's middle sits, in nail sizes (live).");
            NailUp = Config.Bind("Tusk", "NailUp", 0.45f, "Tusk 1-3: how far the nail sits up off the back of the finger, in nail sizes (live).");
            MirrorLeftArm = Config.Bind("Stands", "MirrorLeftArm", "", "Stands whose left arm is built as a mirror of the right (comma separated; for JCraft left arms textured wrong). Takes effect after a restart.");
            TuskThumbCurl = Config.Bind("Tusk", "ThumbCurl", 0f, "Tusk 1-3: degrees each thumb joint bends in toward the palm (negative on this rig).");
            TuskThumbBend = Config.Bind("Tusk", "ThumbBend", -0.25f, "Tusk 1-3: how far the thumb dips below the fingers' plane (live).");
            TuskHandSide = Config.Bind("Tusk", "HandSide", 0.2f, "Tusk 1-3: how far each hand is held to its side, metres from the camera.");
            TuskHandDown = Config.Bind("Tusk", "HandDown", 0.2f, "Tusk 1-3: how far below the camera the hands are held.");
            TuskHandForward = Config.Bind("Tusk", "HandForward", 0.42f, "Tusk 1-3: how far ahead the hands are held.");
            NailDiscSize = Config.Bind("Tusk", "NailDiscSize", 0.055f, "Tusk 1-3: size of the spinning nail on each fingertip.");
            WormholeCooldown = Config.Bind("Tusk", "Act4WormholeCooldown", 0f, "Tusk Acts 3-4: seconds after leaving a wormhole before you can drop into another.");
            WormholeEyeHeight = Config.Bind("Tusk", "WormholeEyeHeight", 0.35f, "Tusk Acts 3-4: how high above the floor your view sits inside the wormhole, metres.");
            WormholeSpeed = Config.Bind("Tusk", "WormholeSpeed", 1.8f, "Tusk Acts 3-4: movement speed inside the wormhole, times normal.");
            SawDamage = Config.Bind("Tusk", "BuzzSawDamage", 12f, "Tusk Act 1: buzz saw damage per tick (ten ticks a second) to enemies at your hands.");
            SawSize = Config.Bind("Tusk", "BuzzSawSize", 0.11f, "Tusk Act 1: size of each fingertip nail while the buzz saws are out.");
            InfiniteRotation = Config.Bind("Tusk", "Act4InfiniteRotationDamage", 300f, "Tusk Act 4: Infinite Rotation hit damage (plus the Spin until death).");
            LoveTrainCooldown = Config.Bind("D4C", "LoveTrainCooldown", 15f, "D4C: seconds between Love Trains.");
            LoveTrainDuration = Config.Bind("D4C", "LoveTrainDuration", 6f, "D4C: seconds the Love Train shields you (damage goes to the attacker).");
            Nail1 = Config.Bind("Tusk", "Act1NailDamage", 60f, "Tusk Act 1: damage per nail.");
            Nail2 = Config.Bind("Tusk", "Act2NailDamage", 100f, "Tusk Act 2: damage per nail.");
            Nail3 = Config.Bind("Tusk", "Act3NailDamage", 125f, "Tusk Act 3: damage per nail (and twice the fire rate).");
            NailCutter = Config.Bind("Tusk", "NailCutterDamage", 70f, "Tusk Act 1's nail cutter: damage to everything in its arc.");
            BarrageRate = Config.Bind("Stands", "BarrageRate", 13f, "Barrage punches per second.");
            BarrageDamage = Config.Bind("Stands", "BarrageDamage", 200f, "Damage of each barrage punch (everything in a short cone ahead).");
            BarrageGhosts = Config.Bind("Stands", "BarrageAfterimages", 2, "Afterimage fists per punch.");
            PunchUpper = Config.Bind("Stands", "PunchUpperArm", -35f, "Barrage: degrees the upper arm swings per punch (negative raises it forward).");
            PunchFore = Config.Bind("Stands", "PunchForearm", 30f, "Barrage: degrees the forearm straightens per punch.");
            PunchReach = Config.Bind("Stands", "PunchReach", 0.98f, "Barrage: how straight the arm gets at full punch (1 = locked straight).");
            PunchLunge = Config.Bind("Stands", "PunchLunge", 0.12f, "Barrage: metres the shoulder drives forward behind each punch (live).");
            StandArmThickness = Config.Bind("Stands", "ArmThickness", 0.6f, "Stand arm pieces' thickness (1 = JCraft's chunky proportions).");
            StandUpperArm = Config.Bind("Stands", "ShowUpperArm", true, "Show the stand's upper arm too (a big block close to the camera).");
            StandHandReach = Config.Bind("Stands", "HandLength", 1.9f, "The stand's hand piece length, in palm lengths.");
            StandFistSize = Config.Bind("Stands", "FistSize", 0.8f, "Fist stands (The World, D4C, Tusk Act 4): hand size, times HandLength.");
            StandHandRoll = Config.Bind("Stands", "HandRoll", 0f, "Degrees the stand hands turn round the arm (live).");
            KCHandRoll = Config.Bind("KingCrimson", "HandRoll", 180f, "King Crimson: extra degrees its hands turn round the arm, on top of the stands' HandRoll (live).");
            BlockSpread = Config.Bind("SteelBall", "BlockSpread", 0f, "Blocking: move both hands out (positive) or in (negative) from their matched places, metres.");
            ThumbCurl = Config.Bind("SteelBall", "ThumbCurl", 0.5f, "How much the thumb bends, as a share of FingerGrip.");
            ThumbAcross = Config.Bind("SteelBall", "ThumbAcross", 0.45f, "How far the thumb swings across over the ball (0..1).");
            HandShots = Config.Bind("Debug", "HandShots", false, "Photograph the hands (handshots/ folder) whenever this file changes.");
            HandShotKey = Config.Bind("Debug", "HandShotKey", Unbound(Key.F10), "Photograph the hands now.");
            HexDown = Config.Bind("SteelBall", "HexagonDown", 0.35f, "Held balls: how far the hexagon tips down from pointing straight out of the palm.");
            HexIn = Config.Bind("SteelBall", "HexagonInward", 0.35f, "Held balls: how far the hexagon tips toward the middle of the screen.");
            ThrowReleaseDelay = Config.Bind("SteelBall", "ThrowReleaseDelay", 0.06f, "Seconds into the hand's fire animation before the ball leaves it.");
            ForearmRoll = Config.Bind("SteelBall", "ForearmRoll", 0.65f, "How much of the hand's roll the forearm takes (the rest is the wrist). Lower it if the forearm looks twisted, raise it if the wrist does.");
            RefLift = Config.Bind("SteelBall", "ArmPoseLift", 0f, "Raise (or lower, negative) the hands from that pose, metres.");
            PalmFlip = Config.Bind("SteelBall", "PalmFlip", false, "Turn this on if the hands show their backs instead of their palms.");
            FingerCurl = Config.Bind("SteelBall", "FingerGrip", 38f, "Degrees each finger joint bends round the ball.");
            ReloadKey = Config.Bind("Debug", "ReloadConfigKey", Unbound(Key.F9), "Re-reads this config file while playing (for tuning).");
            PalmAlong = Config.Bind("SteelBall", "PalmAlong", 0.7f, "Ball position from the wrist (0) to the middle finger's root (1).");
            PalmOut = Config.Bind("SteelBall", "PalmOutRatio", 0.55f, "How far the ball sits out from the palm, in palm lengths (negative: the back of the hand).");
            BallSize = Config.Bind("SteelBall", "HeldBallSize", 0.28f, "Held ball radius, in palm lengths (wrist to middle finger root).");
            HandSide = Config.Bind("SteelBall", "HandSide", 0.14f, "How far each hand is held out to its side of the screen, metres from the camera.");
            HandDown = Config.Bind("SteelBall", "HandDown", 0.17f, "How far below the camera the hands are held, metres.");
            HandForward = Config.Bind("SteelBall", "HandForward", 0.34f, "How far in front of the camera the hands are held, metres.");
            // A Vector3 entry whose default is the zero vector, which leaves the ball at the base
            // weapon's grip with no offset.
            HeldBallOffset = Config.Bind("SteelBall", "HeldOffset", Vector3.zero, "Where the ball sits relative to the base weapon's grip.");
            ThrowSpeed = Config.Bind("SteelBall", "ThrowSpeed", 28f, "Metres per second.");
            ThrowRange = Config.Bind("SteelBall", "ThrowRange", 30f, "How far it flies before spinning back.");
            ThrowDamageMultiplier = Config.Bind("SteelBall", "ThrowDamageMultiplier", 1.5f, "Thrown hit damage = the weapon's melee damage x this.");
            ThrowAimAssistAngle = Config.Bind("SteelBall", "AimAssistAngle", 20f, "Enemies this many degrees off your aim get homed in on.");
            ThrowPierces = Config.Bind("SteelBall", "Pierces", false, "Keep flying through the target instead of coming back after the first hit.");
            ChargedDamageMultiplier = Config.Bind("SteelBall", "ChargedDamageMultiplier", 3f, "Charged throw (block + attack) damage = melee damage x this. It flies through enemies and leaves the Spin in them.");
            SpinTickMultiplier = Config.Bind("SteelBall", "SpinTickMultiplierOld", 0.25f, "The Spin (charged hits, parried melee attackers): melee damage x this every half second.");
            // ThrowDamage, ChargedThrowDamage and SpinTickDamage are flat amounts, bound under
            // keys separate from the multiplier entries above.
            ThrowDamage = Config.Bind("SteelBall", "ThrowDamage", 75f, "Damage of a regular throw.");
            ChargedDamage = Config.Bind("SteelBall", "ChargedThrowDamage", 175f, "Damage of a charged (Golden Spin) throw.");
            SpinTick = Config.Bind("SteelBall", "SpinTickDamage", 50f, "Damage per Spin tick (every half second): charged hits until death, parried attackers for SpinDuration.");
            SpinDuration = Config.Bind("SteelBall", "SpinDuration", 4f, "Seconds the Spin keeps hurting.");

            // Patches every Harmony-attributed class in this assembly. This runs after all the
            // Binds, so a patched method that fires right away already finds its config entries
            // set.
            new Harmony(Guid).PatchAll();
            // One host object carries all six components, so they share its lifetime.
            var go = new GameObject("SulfurBizarre");
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            // DontDestroyOnLoad on the next line keeps it alive when scenes change, so the
            // components run for the whole session.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            // Each AddComponent calls that component's Awake immediately. By then Log, Instance
            // and every config entry are assigned.
            go.AddComponent<BallThrower>();
            go.AddComponent<StandRunner>();
            go.AddComponent<Hotkeys>();
            go.AddComponent<Mandom>();
            go.AddComponent<MenuPadFix>();
            go.AddComponent<HitchWatch>();
            Log.LogInfo("SULFUR Bizarre loaded");
        }
        /// <summary>
        /// Always returns Key.None, whatever key is passed in, so the debug-key Binds record no key
        /// as their default.
        /// </summary>
        static Key Unbound(Key k) { return Key.None; }
        /// <summary>
        /// True only in the frame the key went down. It returns false when no keyboard exists or
        /// the key is None, so an unset key can never fire.
        /// </summary>
        internal static bool Down(Keyboard kb, Key k) { return kb != null && k != Key.None && kb[k].wasPressedThisFrame; }
        /// <summary>
        /// Like Down but true on every frame the key is held, which suits continuous actions such
        /// as the test fire.
        /// </summary>
        internal static bool Held(Keyboard kb, Key k) { return kb != null && k != Key.None && kb[k].isPressed; }
    }

    /// <summary>
    /// Runs every frame on the plugin's host object. It watches the config file for edits and
    /// handles the reload, hand-photo and give-items keys.
    /// </summary>
    class Hotkeys : MonoBehaviour
    {
        /// <summary>
        /// Last write time seen for the config file. It stays at default(DateTime) until the first
        /// successful check, and that check only records the time without reloading.
        /// </summary>
        DateTime cfgStamp;
        /// <summary>
        /// Countdown to the next file check, in unscaled seconds. It starts at 0, so the first
        /// check happens on the first frame.
        /// </summary>
        float cfgCheck;
        void Update()
        {
            // Unscaled time keeps the poll going while the game is paused with timeScale at 0, so
            // edits made from a pause menu still get picked up.
            cfgCheck -= Time.unscaledDeltaTime;
            if (cfgCheck <= 0f)
            {
                // The file is checked at most twice a second. At 60 fps that is about one check
                // every 30 frames, rather than a disk query every frame.
                cfgCheck = 0.5f;
                try
                {
                    // Example: the first check records time T. After the file is saved, a check
                    // within half a second sees a newer time, differs from T, and reloads.
                    DateTime t = File.GetLastWriteTimeUtc(Plugin.Instance.Config.ConfigFilePath);
                    // The default check skips the reload on the very first read, which would
                    // otherwise reload the file the moment the game starts.
                    if (cfgStamp != default(DateTime) && t != cfgStamp)
                    {
                        // Reload re-reads the file into the existing entries. Code that reads
                        // .Value afterwards sees the new numbers, while values already copied
                        // elsewhere keep their old ones.
                        Plugin.Instance.Config.Reload();
                        Plugin.Log.LogInfo("Config reloaded (file changed)");
                        // With HandShots on, each saved edit also asks for a hand photo, so a
                        // change can be checked straight away.
                        if (Plugin.HandShots.Value) HandCam.Requested = true;
                    }
                    // The stamp is updated whether or not a reload happened, so one save causes
                    // exactly one reload. If any step throws, for example the file is locked
                    // mid-save, the empty catch skips this check and the next poll tries again.
                    cfgStamp = t;
                }
                catch { }
            }
            // Keyboard.current is null when no keyboard is attached. The file polling above still
            // runs in that case, and only the key handling is skipped.
            var kb = Keyboard.current;
            if (kb == null) return;
            // A manual reload that works whatever the file's timestamp says. The file poll still
            // updates its stamp on its next check.
            if (Plugin.Down(kb, Plugin.ReloadKey.Value)) { Plugin.Instance.Config.Reload(); Plugin.Log.LogInfo("Config reloaded"); }
            if (Plugin.Down(kb, Plugin.HandShotKey.Value)) HandCam.Requested = true;
            // Everything below runs only in the frame the give key went down.
            if (!Plugin.Down(kb, Plugin.GiveKey.Value)) return;
            var gm = StaticInstance<GameManager>.Instance;
            // Giving needs a GameManager with a spawned player and Items.Ready to be true.
            // Otherwise the key press is ignored, so pressing it in a menu or during loading does
            // nothing.
            if (gm == null || gm.PlayerUnit == null || !Items.Ready) return;
            Items.Give(SteelBall.Def);
            // Gives every stand in Stands.All except those whose id starts with "tusk_act", so
            // none of the Tusk acts are handed out by this key.
            foreach (var s in Stands.All) if (!s.id.StartsWith("tusk_act")) Items.Give(s.def);
            // Gives the Mandom item last. Each press gives the whole set again, so pressing it
            // twice yields duplicates.
            Items.Give(Mandom.Def);
        }
    }
}
