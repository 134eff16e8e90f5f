/*
 * Holds a scratch pose and packs it into numbered parameters of at most five bits each: ids 1 to 9
 * are scaled between fixed bounds, and ids 10 to 13 carry the look and eye slots as small raw
 * integers. Eye setups are EyeCombo values, taken from the curated or reaction tables, drawn at
 * random as a wild face, or chosen from a seed that every machine computes alike. When the game
 * sets a player's eye moods, OnSetEyeMood finds that player's PlayerState through a cache keyed by
 * the eyes' native pointer. It then asks Wants for a reaction or scratching face and overwrites
 * only the eyes that face sets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BWScratch;

/// <summary>
/// A scratch pose: where the hand and elbow go, the stroke's size, rate and
/// direction, and the eyes the scratching player shows.
/// </summary>
internal struct Pose
{
    public bool left;
    public float handAngle, handElev, press;
    public float elbowAngle, elbowElev, elbowRadius;
    public float amp, hz, dir;
    /// <summary>
    /// look is LookNone, LookCustom, or a curated index plus one; eyeL, eyeR and rhythmEye are eye
    /// values where 0 leaves the game's mood and any other value v stands for mood v - 1.
    /// </summary>
    public int look, eyeL, eyeR;
    public bool rhythm;
    /// <summary>
    /// rhythmEvery is kept within 1 to 4 so that rhythmEvery - 1 fits in the two spare bits of ids
    /// 11 and 12.
    /// </summary>
    public int rhythmEye, rhythmEvery;

    /// <summary>
    /// Indexed by parameter id, with slot 0 unused; ids 1 to 9 are scaled between Min and Max onto
    /// 0 to 31, while ids 10 to 13 are marked Raw and sent as clamped integers, so their bounds are
    /// ignored.
    /// </summary>
    static readonly float[] Min = { 0, -30, -80, 0, -30, -60, 1, 0f, .5f, 0, 0, 0, 0, 0 };
    static readonly float[] Max = { 0, 120, 80, 1, 150, 80, 2.5f, .15f, 12f, 90, 0, 0, 0, 0 };
    static readonly bool[] Raw = { false, false, false, false, false, false, false, false, false, false, true, true, true, true };

    /// <summary>
    /// ParamCount is the highest id, 13, not the arrays' length of 14.
    /// </summary>
    public const int LookNone = 0, LookCustom = 31, ParamCount = 13;

    // the default scratching uses no custom eyes at all
    public static Pose FromConfig()
    {
        bool face = ScratchPlugin.FaceEyes.Value;
        Pose p = new Pose
        {
            left = ScratchPlugin.Hand.Value == ScratchHand.Left,
            handAngle = ScratchPlugin.HandAngle.Value,
            handElev = ScratchPlugin.HandElevation.Value,
            press = ScratchPlugin.Press.Value,
            elbowAngle = ScratchPlugin.ElbowAngle.Value,
            elbowElev = ScratchPlugin.ElbowElevation.Value,
            elbowRadius = ScratchPlugin.ElbowRadius.Value,
            amp = ScratchPlugin.Amp.Value,
            hz = ScratchPlugin.Hz.Value,
            dir = ScratchPlugin.Direction.Value,
            look = LookNone,
        };
        // With face eyes on, the pose takes the custom look, so EyeIds sends all four eye ids.
        if (face) { p.look = LookCustom; p.eyeL = (int)ScratchPlugin.LeftEye.Value; p.eyeR = (int)ScratchPlugin.RightEye.Value;
            p.rhythm = ScratchPlugin.Rhythm.Value; p.rhythmEye = (int)ScratchPlugin.RhythmEye.Value;
            p.rhythmEvery = Mathf.Clamp(ScratchPlugin.RhythmEvery.Value, 1, 4); }
        return p;
    }

    public void SetEyes(EyeCombo c)
    {
        eyeL = c.l; eyeR = c.r; rhythm = c.rhythm; rhythmEye = c.rhythmEye;
        rhythmEvery = Mathf.Clamp(c.every, 1, 4);
        // A curated combo, whose index ScratchFace's static constructor set, becomes look index +
        // 1, so index 2 gives look 3; wild and reaction combos keep index -1 and become
        // LookCustom.
        look = c.index >= 0 && c.index + 1 < LookCustom ? c.index + 1 : LookCustom;
    }

    public void ClearEyes()
    {
        // rhythmEvery is left as it was; with rhythm off it does not change the eyes.
        look = LookNone; eyeL = eyeR = 0; rhythm = false; rhythmEye = 0;
    }

    // whether this pose changes the eyes at all
    public bool HasEyes => look != LookNone && (eyeL != 0 || eyeR != 0 || (rhythm && rhythmEye != 0));

    public string EyesText => $"{(EyeLook)eyeL}/{(EyeLook)eyeR}"
        + (rhythm && rhythmEye != 0 ? $" + {(EyeLook)rhythmEye} every {rhythmEvery}" : "")
        + (look == LookNone ? " (none)" : look == LookCustom ? " (custom)" : $" (#{look - 1})");

    /// <summary>The ids the eyes travel in: the look alone, or with the custom eyes the look and the three eye slots.</summary>
    public int[] EyeIds => look == LookCustom ? new[] { 10, 11, 12, ParamCount } : new[] { 10 };

    /// <summary>
    /// Reads a parameter by id; any id outside 1 to 13 gives 0.
    /// </summary>
    public float Get(int id)
    {
        switch (id)
        {
            case 1: return handAngle;
            case 2: return handElev;
            case 3: return press;
            case 4: return elbowAngle;
            case 5: return elbowElev;
            case 6: return elbowRadius;
            case 7: return amp;
            case 8: return hz;
            case 9: return dir;
            case 10: return look;
            // Ids 11 and 12 each hold an eye in bits 0 to 3 and one bit of rhythmEvery - 1 in bit
            // 4: id 11 the low bit, id 12 the high bit. For rhythmEvery 3, the value 2 puts 0 in
            // id 11's bit 4 and 1 in id 12's.
            case 11: return (eyeL & 15) | ((((rhythmEvery - 1) & 1) << 4));
            case 12: return (eyeR & 15) | ((((rhythmEvery - 1) >> 1) & 1) << 4);
            // Bit 4 is the rhythm flag and bits 0 to 3 the rhythm eye.
            case 13: return (rhythm ? 16 : 0) | (rhythmEye & 15);
        }
        return 0;
    }

    public void Set(int id, float v)
    {
        // The cast truncates toward zero, so the eye ids expect whole numbers such as Dequantise
        // returns for raw ids.
        int q = (int)v;
        switch (id)
        {
            case 1: handAngle = v; break;
            case 2: handElev = v; break;
            case 3: press = v; break;
            case 4: elbowAngle = v; break;
            case 5: elbowElev = v; break;
            case 6: elbowRadius = v; break;
            case 7: amp = v; break;
            case 8: hz = v; break;
            case 9: dir = v; break;
            case 10:
                // Looks 1 to 30 rebuild the whole curated face locally, so only id 10 has to
                // travel; 31 only marks the look custom and leaves the eyes to ids 11 to 13; 0 or
                // an out-of-range value clears the eyes.
                if (q >= 1 && q < LookCustom && q - 1 < ScratchFace.Curated.Length) SetEyes(ScratchFace.Curated[q - 1]);
                else if (q == LookCustom) look = LookCustom;
                else ClearEyes();
                break;
            // Each of ids 11 and 12 replaces only its own bit of rhythmEvery - 1 and keeps the
            // other, so they may arrive in either order. From rhythmEvery 1, id 11 with bit 4 set
            // gives 0 + 1 + 1 = 2, then id 12 with bit 4 set gives 1 + 2 + 1 = 4.
            case 11: eyeL = Look(q & 15); rhythmEvery = (rhythmEvery - 1 & 2) + (q >> 4 & 1) + 1; break;
            case 12: eyeR = Look(q & 15); rhythmEvery = (rhythmEvery - 1 & 1) + ((q >> 4 & 1) << 1) + 1; break;
            case 13: rhythm = (q & 16) != 0; rhythmEye = Look(q & 15); break;
        }
    }

    /// <summary>
    /// Eye values outside 0 to 11 fall back to 0, which leaves that eye to the game.
    /// </summary>
    static int Look(int q) { return q < 0 || q > 11 ? 0 : q; }

    /// <summary>
    /// A scaled value is placed between Min and Max and rounded onto 0 to 31. Hand angle 45 gives
    /// (45 + 30) / 150 = 0.5, times 31 is 15.5, rounded to 16. Dequantise turns 16 back into -30 +
    /// 150 × 16/31 ≈ 47.4, so a round trip can shift a value by up to half a step.
    /// </summary>
    public static int Quantise(int id, float v) => Raw[id] ? Mathf.Clamp(Mathf.RoundToInt(v), 0, LookCustom)
        : Mathf.Clamp(Mathf.RoundToInt(Mathf.InverseLerp(Min[id], Max[id], v) * 31), 0, LookCustom);
    public static float Dequantise(int id, int q) => Raw[id] ? Mathf.Clamp(q, 0, LookCustom)
        : Mathf.Lerp(Min[id], Max[id], Mathf.Clamp(q, 0, LookCustom) / 31f);
}

/// <summary>A whole eye setup: both eyes, or one eye in time to the other.</summary>
internal struct EyeCombo
{
    public int l, r;
    /// <summary>When on, <see cref="rhythmEye"/> replaces the eye on its beat.</summary>
    public bool rhythm;
    public int rhythmEye;
    /// <summary>The swap toggles once every this many strokes, 1 turns it on every stroke.</summary>
    public int every;
    public string name;
    /// <summary>
    /// index stays -1 until ScratchFace's static constructor numbers the Curated entries;
    /// Pose.SetEyes turns it into the look.
    /// </summary>
    public int index;

    public EyeCombo(string name, EyeLook l, EyeLook r, EyeLook rhythmEye = EyeLook.Keep, int every = 1)
    {
        this.name = name; this.l = (int)l; this.r = (int)r;
        // Passing EyeLook.Keep as the rhythm eye leaves rhythm off.
        rhythm = rhythmEye != EyeLook.Keep; this.rhythmEye = (int)rhythmEye; this.every = every; index = -1;
    }
}

/// <summary>
/// The faces a scratching player makes, and the faces a scratched player
/// reacts with, laid over the eye moods the game sets.
/// </summary>
internal static class ScratchFace
{
    /// <summary>
    /// Maps each PlayerEyes' native pointer to its state, so the character is looked up only on the
    /// first eye mood call for those eyes.
    /// </summary>
    static readonly Dictionary<nint, PlayerState> _byEyes = new Dictionary<nint, PlayerState>();
    /// <summary>
    /// Counts debug lines about game-set eyes across all players, and logging of them stops at
    /// MaxGameLogLines.
    /// </summary>
    static int _gameLogLines;
    const int MaxGameLogLines = 120;
    /// <summary>
    /// Unseeded local randomness for the scratcher's own face; reactions that must match on every
    /// machine go through Seed instead.
    /// </summary>
    static readonly System.Random Rng = new System.Random();
    /// <summary>
    /// The curated index of the last Draw, so the next curated pick can differ from it; -1 before
    /// any draw.
    /// </summary>
    static int _lastCurated = -1;

    internal static EyeCombo EyesShut;

    internal static readonly EyeCombo[] Curated = {
        new EyeCombo("squint",                        EyeLook.Squint,     EyeLook.Squint),
        new EyeCombo("eyes shut",                     EyeLook.Line,       EyeLook.Line),
        new EyeCombo("dizzy",                         EyeLook.Spiral,     EyeLook.Spiral),
        new EyeCombo("wobbly",                        EyeLook.Wobbly,     EyeLook.Wobbly),
        new EyeCombo("wide",                          EyeLook.Ring,       EyeLook.Ring),
        new EyeCombo("pinpoint",                      EyeLook.SmallCircle,EyeLook.SmallCircle),
        new EyeCombo("wink right",                    EyeLook.Circle,     EyeLook.Line),
        new EyeCombo("wink left",                     EyeLook.Line,       EyeLook.Circle),
        new EyeCombo("squint wink right",             EyeLook.Squint,     EyeLook.Line),
        new EyeCombo("squint wink left",              EyeLook.Line,       EyeLook.Squint),
        new EyeCombo("squint, winking in rhythm",     EyeLook.Squint,     EyeLook.Squint,     EyeLook.Line),
        new EyeCombo("winking in rhythm",             EyeLook.Circle,     EyeLook.Circle,     EyeLook.Line, 2),
        new EyeCombo("wide, winking in rhythm",       EyeLook.Ring,       EyeLook.Ring,       EyeLook.Line, 2),
        new EyeCombo("dizzy, squinting in rhythm",    EyeLook.Spiral,     EyeLook.Spiral,     EyeLook.Squint),
    };

    internal static readonly EyeCombo[] Reactions = {
        new EyeCombo("startled",                      EyeLook.SmallCircle,EyeLook.SmallCircle),
        new EyeCombo("wide",                          EyeLook.Ring,       EyeLook.Ring),
        new EyeCombo("very wide",                     EyeLook.ThickRing,  EyeLook.ThickRing),
        new EyeCombo("dizzy",                         EyeLook.Spiral,     EyeLook.Spiral),
        new EyeCombo("wobbly",                        EyeLook.Wobbly,     EyeLook.Wobbly),
        new EyeCombo("squint",                        EyeLook.Squint,     EyeLook.Squint),
        new EyeCombo("eyes shut",                     EyeLook.Line,       EyeLook.Line),
        new EyeCombo("wink right",                    EyeLook.Circle,     EyeLook.Line),
        new EyeCombo("wink left",                     EyeLook.Line,       EyeLook.Circle),
        new EyeCombo("winking in rhythm",             EyeLook.Circle,     EyeLook.Circle,     EyeLook.Line, 2),
        new EyeCombo("wide, winking in rhythm",       EyeLook.Ring,       EyeLook.Ring,       EyeLook.Line),
    };

    static ScratchFace()
    {
        // EyeCombo is a struct, so this writes index into each array element in place, and copies
        // taken from Curated afterwards carry it.
        for (int i = 0; i < Curated.Length; i++) Curated[i].index = i;
        // If the table's second entry is ever renamed, EyesShut gets its own copy with index -1
        // instead.
        EyesShut = Curated[1];
        if (EyesShut.name != "eyes shut")
            EyesShut = new EyeCombo("eyes shut", EyeLook.Line, EyeLook.Line);
    }

    /// <summary>The same seed on every machine for one scratcher, one victim and one nonce.</summary>
    public static uint Seed(uint scratcher, uint victim, int nonce)
    {
        // Mixes both ids and the nonce's low five bits with multiplies and xors in wrapping uint
        // arithmetic, so nonces 32 apart give the same seed.
        uint h = scratcher * 0x9E3779B1u ^ (victim + 0x9E3779B9u) * 0x85EBCA77u ^ (uint)(nonce & 31) * 0xC2B2AE3Du;
        uint m = (h ^ h >> 15) * 0x85EBCA77u;
        return m ^ m >> 13;
    }

    /// <summary>
    /// With the 11 reactions, seed 25 picks index 3.
    /// </summary>
    public static EyeCombo Reaction(uint seed) => Reactions[(int)(seed % (uint)Reactions.Length)];

    /// <summary>A face for the next scratch: now and then a wild one, otherwise a curated one other than the last.</summary>
    public static EyeCombo Draw()
    {
        if (Rng.NextDouble() < ScratchPlugin.WildChance.Value)
        {
            bool withRhythm = Rng.Next(2) == 0;
            // Next(1, 12) gives eye values 1 to 11, the range Pose.Look accepts, and every gets 1
            // to 3.
            return new EyeCombo
            {
                name = "wild",
                l = Rng.Next(1, 12),
                r = Rng.Next(1, 12),
                rhythm = withRhythm,
                rhythmEye = withRhythm ? Rng.Next(1, 12) : 0,
                every = Rng.Next(1, 4),
                index = -1,
            };
        }
        int pick = Rng.Next(Curated.Length);
        // The re-pick steps 1 to n - 1 places on, so it lands on any entry but the last one. With
        // 14 entries and last pick 5, positions 6 to 18 mod 14 cover every index except 5.
        if (Curated.Length > 1 && pick == _lastCurated)
            pick = (pick + 1 + Rng.Next(Curated.Length - 1)) % Curated.Length;
        _lastCurated = pick;
        return Curated[pick];
    }

    /// <summary>
    /// Eye value v stands for game mood v - 1, which leaves 0 free to mean keep the game's mood.
    /// </summary>
    static PlayerEyeMood Mood(int look) => (PlayerEyeMood)(look - 1);

    static void Rhythm(ref int l, ref int r, int eye, int every, float start, float hz)
    {
        if (eye == 0 || hz <= 0f) return;
        // The phase counter steps once every every/hz seconds, and its parity picks the eye the
        // rhythm eye replaces: even the left, odd the right. At hz 4, every 2 and 0.6 s in, 0.6 ×
        // 4 / 2 = 1.2 floors to 1, so the right eye changes.
        if (((int)Mathf.Floor(Mathf.Max(0f, Time.time - start) * hz / Mathf.Max(1, every)) & 1) == 0) l = eye;
        else r = eye;
    }

    /// <summary>The eyes this player should show now, from a scratch they just took or one they are making.</summary>
    public static bool Wants(PlayerState st, out int l, out int r)
    {
        l = r = 0;
        float now = Time.unscaledTime;
        // A scratch taken within the last 0.3 s of unscaled time outranks the player's own
        // scratching face.
        if (ScratchPlugin.ReactEyes.Value && now - st.scratchedLast < 0.3f)
        {
            // Inside the startle window both eyes show SmallCircle before the drawn reaction
            // appears.
            if (now < st.startleUntil)
            {
                l = r = (int)EyeLook.SmallCircle;
                return true;
            }
            EyeCombo c = st.reaction;
            l = c.l;
            r = c.r;
            // The reaction's rhythm is timed from when the scratch started and runs at the
            // scratcher's rate.
            if (c.rhythm) Rhythm(ref l, ref r, c.rhythmEye, c.every, st.scratchedStart, st.scratchedHz);
            return l != 0 || r != 0;
        }
        // Otherwise the eyes change only while this player is scratching, using the pose's eyes
        // with the rhythm timed from startTime.
        if (!st.held) return false;
        Pose p = st.pose;
        l = p.eyeL;
        r = p.eyeR;
        if (p.rhythm) Rhythm(ref l, ref r, p.rhythmEye, p.rhythmEvery, st.startTime, p.hz);
        return l != 0 || r != 0;
    }

    public static void OnSetEyeMood(PlayerEyes eyes, ref PlayerEyeMood left, ref PlayerEyeMood right)
    {
        if (eyes is null) return;
        nint key = eyes.Pointer;
        // Builds the state on the first call for these eyes, or when a null was stored; the
        // properties are read inside try blocks, and if no character is found the game's moods
        // stay as they are.
        if (!_byEyes.TryGetValue(key, out PlayerState st) || st == null)
        {
            PlayerCharacter pc = null;
            try { pc = eyes.playerCharacter; } catch { }
            if (pc == null) return;
            PlayerNetworking pn = null;
            try { pn = pc.playerNetworking; } catch { }
            st = ScratchBehaviour.StateFor(pc, pn);
            _byEyes[key] = st;
        }

        // gameEyeL and gameEyeR start at -1, so the first call always records the game's choice.
        int gameL = (int)left, gameR = (int)right;
        if (gameL != st.gameEyeL || gameR != st.gameEyeR)
        {
            st.gameEyeL = gameL;
            st.gameEyeR = gameR;
            if (ScratchPlugin.DebugLog.Value && _gameLogLines < MaxGameLogLines)
            {
                _gameLogLines++;
                string anim = "?";
                try
                {
                    PlayerAnimatables a = eyes.playerCharacter.animatables;
                    if (a != null) anim = a.overrideDefaultEyeMood ? $"anim({a.eyeMood})" : "no";
                }
                catch { }
                ScratchPlugin.L.LogInfo($"[BWScratch] eyes {st.name}: game set L={left} R={right} animOverride={anim} f{Time.frameCount}{(_gameLogLines == MaxGameLogLines ? " (last eye log line)" : "")}");
            }
        }

        bool on = Wants(st, out int l, out int r);
        if (on)
        {
            // Only nonzero eyes are overwritten, so a face that sets one eye leaves the other to
            // the game.
            if (l != 0) left = Mood(l);
            if (r != 0) right = Mood(r);
        }
        // Logs only when the override turns on or off, not every frame; left and right already
        // hold the overriding moods here.
        if (on != st.eyesOverriding)
        {
            st.eyesOverriding = on;
            if (ScratchPlugin.DebugLog.Value)
            {
                string msg = on
                    ? $"[BWScratch] eyes {st.name}: override on L={left} R={right} (game wanted {(PlayerEyeMood)gameL}/{(PlayerEyeMood)gameR}) f{Time.frameCount}"
                    : $"[BWScratch] eyes {st.name}: override off, back to {left}/{right} f{Time.frameCount}";
                ScratchPlugin.L.LogInfo(msg);
            }
        }
    }
}
