/*
 * Moves one arm each frame so the hand reaches and rubs a bum: the local player's own, or that of
 * another player the local camera aims at. Update only tracks the scratch key. AfterArmsLateUpdate
 * runs per player: for the local player it reads the key and config, picks a target and passes the
 * state to ScratchNet; for others it reads the received state and finds the target from five netId
 * bits. Both paths then ease a weight toward held and call PoseArm, which sets hand and elbow
 * transforms and refreshes the LimbSpline. Static dictionaries keyed by Unity instance ID hold the
 * per-spline rest records, per-player caches and per-player states.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Mirror;
using UnityEngine;
using static BepInEx.Logging.LogLevel;
using Time = UnityEngine.Time;

namespace BWScratch;

/// <summary>
///     Per-frame reach toward a bum: the local player's own, or the one of another player within aim.
///
///     The hand and elbow are blended from the engine's rest pose of this frame (the pre-pass snapshot
///     or the first Refresh() of that frame) toward the computed target, then kept outside the bum.
///
///     Target selection: every non-local PlayerCharacter within aim (ScratchOthers = off keeps the
///     classic own-bum behaviour). Touching another player's bum sets their eyes to a reaction,
///     optionally startles them with a sound and wakes them up.
/// </summary>
public class ScratchBehaviour : MonoBehaviour
{
    // One-time guard (key -> already logged). WARNING level so one message also shows without the
    // log filter enabled.
    private static readonly HashSet<string> _once = new();
    /// <summary>
    /// Logs msg as a warning only the first time key is seen, because HashSet.Add returns false for
    /// a key already present. Keys built from data, such as the no-victim key that appends a name
    /// and the low netId bits, give one message per distinct combination.
    /// </summary>
    internal static void Once(string key, string msg)
    {
        if (_once.Add(key)) ScratchPlugin.L.LogWarning(msg);
    }

    // Monotonic new-target counter for the nonce (mod 32).
    private static int _nonce;

    /// <summary>
    /// Last frame's key state; AfterArmsLateUpdate also reads it as the local hold signal.
    /// </summary>
    private static bool _keyHeld;   // to log hold start/stop only on edges
    private static int _activation; // activation counter for the logs

    /// <summary>
    /// Eye combo drawn on the rising edge of a local hold; it is static, so it lasts until the next
    /// hold draws again.
    /// </summary>
    private static EyeCombo _drawn;
    /// <summary>
    /// Debug spheres are created lazily in PoseArm only when DebugMarker is on, and hidden when the
    /// local weight drops to zero.
    /// </summary>
    private static GameObject _markerHand;
    private static GameObject _markerElbow;

    /// <summary>
    /// Constructor taking the native object pointer, the form Il2CppInterop needs for a managed
    /// MonoBehaviour wrapping an IL2CPP object.
    /// </summary>
    public ScratchBehaviour(IntPtr ptr) : base(ptr)
    {
    }

    // Per arm: remember the rest position the engine had around our decision moment (first refresh
    // of the frame and prefix), so the pose can be blended from it.
    private sealed class ArmRec
    {
        /// <summary>
        /// refreshFrame starts at -1 so RestPose never matches it before a refresh is recorded;
        /// refreshes counts Refresh calls in that frame and is only read by the debug log.
        /// </summary>
        public int refreshFrame = -1, refreshes;
        public Vector3 firstHand, firstElbow;
        /// <summary>
        /// Frame of the last BeforeArmsLateUpdate snapshot; -1 means none yet.
        /// </summary>
        public int preFrame = -1;
        public Vector3 preHand, preElbow;
    }
    /// <summary>
    /// Keyed by LimbSpline instance ID. Entries are never removed.
    /// </summary>
    private static readonly Dictionary<int, ArmRec> _recs = new();
    /// <summary>
    /// Get-or-create, so the first Capture or PoseArm call on a spline registers it for
    /// AfterSplineRefresh.
    /// </summary>
    private static ArmRec Rec(LimbSpline s)
    {
        int id = s.GetInstanceID();
        if (!_recs.TryGetValue(id, out var rec))
        {
            rec = new ArmRec();
            _recs[id] = rec;
        }
        return rec;
    }

    /// <summary>
    /// Edge detection only: a press edge bumps the activation counter and a release edge logs STOP
    /// when DebugLog is on.
    /// </summary>
    private void Update()
    {
        try
        {
            bool press = UnityEngine.Input.GetKey(ScratchPlugin.KeyScratch.Value);
            if (press && !_keyHeld) { _activation++; if (ScratchPlugin.DebugLog.Value) ScratchPlugin.L.LogInfo($"[BWScratch] scratch #{_activation} START ({ScratchPlugin.Hand.Value}) f{Time.frameCount}"); }
            else if (!press && _keyHeld && ScratchPlugin.DebugLog.Value) ScratchPlugin.L.LogInfo($"[BWScratch] scratch #{_activation} STOP f{Time.frameCount}");
            // Stored after the comparisons so the next frame sees this frame's state as the
            // previous one.
            _keyHeld = press;
        }
        catch (Exception e) { Once("update", "[BWScratch] Update error: " + e); }
    }

    internal static void AfterSplineRefresh(LimbSpline s)   // after our own Refresh() calls: not a hook
    {
        // Splines without a record are ignored; records exist only after Rec has been called for
        // that spline.
        if (s == null || !_recs.TryGetValue(s.GetInstanceID(), out var rec)) return;
        int f = Time.frameCount;
        // Only the first call in a frame stores positions; later calls just count. Example: in
        // frame 100 the first call stores the hand and elbow, the second only raises refreshes to
        // 2, so our own later Refresh cannot overwrite the rest pose.
        if (rec.refreshFrame != f)
        {   // first refresh of this spline this frame = still the rebuild from the engine's rest pose
            rec.refreshFrame = f; rec.refreshes = 0;
            if (s.endTransform != null) rec.firstHand = s.endTransform.position;
            if (s.handleTransform != null) rec.firstElbow = s.handleTransform.position;
        }
        rec.refreshes++;
    }

    // Called before the engine's arm LateUpdate: snapshot the rest position of both arms.
    internal static void BeforeArmsLateUpdate(PlayerArms arms)
    {
        if (arms == null) return;
        Capture(arms.rightArmLimbSpline, arms.rightHand);
        Capture(arms.leftArmLimbSpline, arms.leftHand);
    }
    /// <summary>
    /// Uses the given hand transform, or the spline's end transform when hand is null; a missing
    /// transform is recorded as Vector3.zero.
    /// </summary>
    private static void Capture(LimbSpline s, Transform hand)
    {
        if (s == null) return;
        var rec = Rec(s);
        rec.preFrame = Time.frameCount;
        var h = s.handleTransform; var ht = hand != null ? hand : s.endTransform;
        rec.preHand = ht != null ? ht.position : Vector3.zero;
        rec.preElbow = h != null ? h.position : Vector3.zero;
    }

    /// <summary>
    /// Picks the rest pose in priority order: this frame's first-refresh snapshot, then this
    /// frame's pre-LateUpdate snapshot, then the positions passed in. Example: Capture ran in frame
    /// 200 but no refresh was recorded in 200, so src is "prefix".
    /// </summary>
    private static void RestPose(ArmRec rec, Vector3 curHand, Vector3 curElbow,
        out Vector3 hand, out Vector3 elbow, out string src)
    {
        int f = Time.frameCount;
        if (rec != null && rec.refreshFrame == f) { hand = rec.firstHand; elbow = rec.firstElbow; src = "refresh1"; return; }
        if (rec != null && rec.preFrame == f) { hand = rec.preHand; elbow = rec.preElbow; src = "prefix"; return; }             // snapshot, fallback
        hand = curHand; elbow = curElbow; src = "current"; // engine did not touch this spline this frame
    }

    private sealed class Cache
    {
        public Renderer bum;
        public MeshFilter bumMf;
        public Bounds bumLocal;
        public bool hasLocal;
        public Transform pelvis;
        /// <summary>
        /// Default hand radius, kept when no hand renderer is found or its size is out of range.
        /// </summary>
        public float handR = .06f;
    }
    /// <summary>
    /// Keyed by PlayerCharacter instance ID.
    /// </summary>
    private static readonly Dictionary<int, Cache> _cache = new();

    // Finds the player's bum renderer (bottom LOD0 body ball), its local mesh bounds and the hand size.
    private static Cache GetCache(PlayerCharacter pc, Transform hand)
    {
        int id = pc.GetInstanceID();
        // A cached entry is reused only while its bum renderer still exists; an entry without one
        // is rebuilt on every call. handR is measured only while building, so an entry first built
        // with hand null keeps the default even when later calls pass a hand.
        if (_cache.TryGetValue(id, out var c) && c.bum != null) return c;
        c = new Cache();
        try
        {
            Transform upright = pc.registry != null ? pc.registry.armUprightBone : null;
            // The parent of the arm upright bone serves as the pelvis fallback for BumCentre.
            c.pelvis = upright != null ? upright.parent : null;
            var rends = pc.GetComponentsInChildren<Renderer>(true);
            foreach (var r in rends)
            {
                // The exact name is tried first, then any name containing both "bottom" and
                // "LOD0".
                if (r != null && r.gameObject.name == "BodyBall_LOD0 - bottom") { c.bum = r; break; }
            }
            if (c.bum == null)
            {
                foreach (var r in rends)
                {
                    if (r != null && r.gameObject.name.Contains("bottom") && r.gameObject.name.Contains("LOD0")) { c.bum = r; break; }
                }
            }
            if (c.bum != null)
            {
                c.bumMf = c.bum.GetComponent<MeshFilter>();
                Mesh mesh = c.bumMf != null ? c.bumMf.sharedMesh : null;
                // Mesh bounds are in mesh space, so BumCentre and SurfaceDist can follow the
                // renderer's transform instead of the world-aligned renderer bounds.
                if (mesh != null) { c.bumLocal = mesh.bounds; c.hasLocal = true; }
            }
            if (hand != null)
            {
                Renderer hr = hand.GetComponentInChildren<Renderer>(true);
                if (hr != null)
                {
                    Bounds b = hr.bounds;
                    // Hand radius is the mean of the world extents; for example, extents (0.05,
                    // 0.07, 0.06) give 0.06. It is accepted only strictly between 0.01 and 0.3.
                    float radius = (b.extents.x + b.extents.y + b.extents.z) / 3f;
                    if (radius > .01f && radius < .3f) c.handR = radius;
                }
            }
        }
        catch (Exception e) { Once("cache", "[BWScratch] cache error: " + e.Message); }
        // Stored even after an exception, so a partly filled entry is cached.
        _cache[id] = c;
        return c;
    }

    // Centre of the rendered bum; falls back to the pelvis or a fixed height above the root.
    private static Vector3 BumCentre(Cache c, Transform root)
    {
        // Without a bum it uses the pelvis, or 0.68 above the root when there is no pelvis. With
        // mesh bounds it transforms their local centre, otherwise it uses the world bounds centre.
        if (c.bum == null) return c.pelvis != null ? c.pelvis.position : root.position + Vector3.up * .68f;
        try { return c.hasLocal ? c.bum.transform.TransformPoint(c.bumLocal.center) : c.bum.bounds.center; }
        catch { return root.position + Vector3.up * .68f; }
    }

    // Distance from the bum centre to its surface along world dir d, treating the mesh bounds as an ellipsoid.
    private static float SurfaceDist(Cache c, Vector3 d)
    {
        // Falls back to 0.29 when there is no bum or no mesh bounds.
        if (c.bum == null || !c.hasLocal) return .29f;
        try
        {
            // The unit world direction goes into mesh space including scale, so the factor found
            // below is directly a world distance along d.
            Vector3 ld = c.bum.transform.InverseTransformVector(d);
            Vector3 e = c.bumLocal.extents;
            float s = 0f;
            // A point t·ld lies on the ellipsoid when the sum of (t·ld_i/e_i)² is 1, so t =
            // 1/sqrt(s). Example: unit scale, extents (0.3, 0.25, 0.3), d along local x gives s =
            // 1/0.09 and r = 0.3. Axes with extents of 1e-5 or less are skipped.
            if (e.x > 1e-5f) s += ld.x / e.x * (ld.x / e.x);
            if (e.y > 1e-5f) s += ld.y / e.y * (ld.y / e.y);
            if (e.z > 1e-5f) s += ld.z / e.z * (ld.z / e.z);
            if (s < 1e-8f) return .29f;
            float r = 1f / Mathf.Sqrt(s);
            // Results below 0.05 or above 1.5 fall back to 0.29.
            return r is < .05f or > 1.5f ? .29f : r;   // sane bum only
        }
        catch { return .29f; }
    }

    /// <summary>
    /// Pushes p out along the ray from the centre to the surface plus extra when it lies inside;
    /// points outside are returned unchanged. Example: surface 0.3, extra 0.02, p at 0.2 from the
    /// centre goes to 0.32 in the same direction.
    /// </summary>
    private static Vector3 KeepOutside(Cache c, Vector3 p, Vector3 centre, float extra)
    {
        Vector3 d = p - centre;
        float m = d.magnitude;
        if (m < 1e-4f) { d = Vector3.back; m = 1f; } // hand dead at the centre: push it back
        d /= m;
        float s = SurfaceDist(c, d) + extra;
        return m < s ? centre + d * s : p;
    }

    /// <summary>
    /// Per-player state keyed by PlayerCharacter instance ID and shared by PickTarget,
    /// ResolveVictim and the network code. It is never pruned; presence is judged by lastSeenFrame.
    /// </summary>
    private static readonly Dictionary<int, PlayerState> _states = new();

    private static bool IsLocal(PlayerNetworking pn)
    {
        // Any exception from the networking object counts as not local.
        try { return pn != null && pn.isLocalPlayer; } catch { return false; }
    }

    private static bool IsHolding(PlayerCharacter pc)
    {
        try { return pc.hands != null && pc.hands.isHoldingSomething; } catch { return false; }
    }

    private static PlayerState State(PlayerCharacter pc, PlayerNetworking pn)
    {
        int id = pc.GetInstanceID();
        if (!_states.TryGetValue(id, out var st))
        {
            st = new PlayerState();
            // The display name is fixed at creation: username when non-empty, else the GameObject
            // name.
            try { st.name = pn != null && !string.IsNullOrEmpty(pn.username) ? pn.username : pc.name; } catch { st.name = pc.name; }
            _states[id] = st;
        }
        return st;
    }

    internal static PlayerState StateFor(PlayerCharacter pc, PlayerNetworking pn) => State(pc, pn);

    internal static string NameOf(PlayerCharacter pc)
    {
        try
        {
            // Prefers the stored state name; any exception gives "?".
            if (_states.TryGetValue(pc.GetInstanceID(), out var s)) return s.name;
            var pn = pc.playerNetworking;
            var u = pn != null ? pn.username : null;
            return string.IsNullOrEmpty(u) ? pc.name : u;
        }
        catch { return "?"; }
    }

    internal static void AfterArmsLateUpdate(PlayerArms arms)
    {
        if (arms == null) return;
        PlayerCharacter pc = arms.playerCharacter;
        if (pc == null) return;

        PlayerNetworking pn = null;
        try { pn = pc.playerNetworking; } catch { }
        bool local = IsLocal(pn);
        // References and lastSeenFrame are refreshed before anything else, so each player passing
        // here counts as present for PickTarget and ResolveVictim for the next five frames.
        var st = State(pc, pn); st.pc = pc; st.pn = pn; st.lastSeenFrame = Time.frameCount;
        try { if (pn != null) st.netId = pn.netId; } catch { }
        bool holding = IsHolding(pc);

        if (local)
        {
            // With BlockWhileHolding off, holding an item does not block the hold.
            bool wantWhileHolding = !ScratchPlugin.BlockWhileHolding.Value || !holding;
            bool held = _keyHeld && wantWhileHolding;
            var pose = Pose.FromConfig();
            // Own face: a random eye combo is drawn at the start of each hold.
            if (ScratchPlugin.FaceEyes.Value && ScratchPlugin.FaceMode.Value == EyeMode.Random)
            {
                // st.held is still last frame's value here, so a combo is drawn only on the first
                // held frame of each hold.
                if (held && !st.held) { _drawn = ScratchFace.Draw(); if (ScratchPlugin.DebugLog.Value) { var pv = pose; pv.SetEyes(_drawn); ScratchPlugin.L.LogInfo($"[BWScratch] eyes: drew '{_drawn.name}' = {pv.EyesText}"); } }
                pose.SetEyes(_drawn);
            }

            // While not held the previous victim is kept, so the blend-out still moves toward the
            // same target.
            PlayerState newVictim = st.victim;
            if (held)
            {
                newVictim = null;
                if (ScratchPlugin.ScratchOthers.Value)
                {
                    try { newVictim = PickTarget(pc, st, arms, pose.left); }
                    catch (Exception e) { Once("pick", "[BWScratch] target pick error: " + e); }
                }
                // Nonce: a new value for each new target.
                if (newVictim != st.victim)
                {
                    // Masks a global counter to 0–31 and advances it only when switching to a
                    // non-null target; for example _nonce 31 becomes 32 & 31 = 0. Switching to the
                    // own bum keeps the old nonce.
                    if (newVictim != null) st.nonce = (++_nonce) & 31;
                    if (ScratchPlugin.DebugLog.Value) ScratchPlugin.L.LogInfo(newVictim != null
                        ? $"[BWScratch] target: {newVictim.name} (netId {newVictim.netId}, nonce {st.nonce}) f{Time.frameCount}"
                        : $"[BWScratch] target: own bum f{Time.frameCount}");
                }
            }
            st.victim = newVictim;
            st.targetOther = held && newVictim != null;
            // Low five bits of the victim's netId, or -1 when not targeting another player; for
            // example netId 70 gives 6. ResolveVictim matches receivers against this.
            st.targetNetLow = st.targetOther ? (int)newVictim.netId & 31 : -1;
            // Shut the own eyes while scratching someone else.
            if (st.targetOther && ScratchPlugin.FaceEyes.Value) pose.SetEyes(ScratchFace.EyesShut);
            st.held = held;
            st.pose = pose;
            if (st.held && ScratchPlugin.WakeUp.Value) KeepAwake(pc, st);
            // Runs after every field of st is set for this frame.
            try { ScratchNet.Update(pn, st); }
            catch (Exception e) { Once("tx", "[BWScratch] tx error: " + e); }
        }
        else
        {
            // Without ShowOthers or networking, the weight drops to zero at once with no
            // blend-out.
            if (!ScratchPlugin.ShowOthers.Value || pn == null) { st.held = false; st.weight = 0f; return; }
            // The held, target and pose fields checked below are those left on st after Receive.
            ScratchNet.Receive(pn, st);
            if (holding) st.held = false; // don't show hands holding stuff
            if (st.held)
            {
                st.victim = st.targetOther ? ResolveVictim(st) : null;
                // A remote target that cannot be found gives no pose at all for that frame.
                if (st.targetOther && st.victim == null) st.held = false; // nobody carrying that nonce nearby yet: no pose
            }
        }

        bool wasActive = st.weight > 0f;
        float blend = st.held ? ScratchPlugin.BlendIn.Value : ScratchPlugin.BlendOut.Value;
        // The weight moves at 1/blend per second; BlendIn 0.25 takes it from 0 to 1 in 0.25 s.
        // Blend times below 0.01 are treated as 0.01.
        st.weight = Mathf.MoveTowards(st.weight, st.held ? 1f : 0f, Time.deltaTime / Mathf.Max(.01f, blend));
        // Leaving zero restarts the log counter and startTime, which also resets the gesture phase
        // in PoseArm.
        if (!wasActive && st.weight > 0f) { st.framesLogged = 0; st.startTime = Time.unscaledTime; }
        // At zero weight PoseArm is skipped, so the engine's pose stays untouched.
        if (st.weight <= 0f)
        {
            st.victim = null;
            if (local && _markerHand != null) { _markerHand.SetActive(false); if (_markerElbow != null) _markerElbow.SetActive(false); }
            return;
        }
        PoseArm(arms, pc, st, local, holding);
        // The reaction fires only while held, not during the blend-out.
        if (st.held && st.victim != null) MarkScratched(st.victim, st);
    }

    /// <summary>
    /// Aims along camera forward, using pc.cameraTransform or else Camera.main. The current victim
    /// is returned at once if it is still inside a wider bubble; otherwise the smallest-angle match
    /// wins. Example with AimAngle 20 and Range 1.0: the current victim at 1.2 m and 40° stays, but
    /// a new player needs under 1.0 m and under 20°.
    /// </summary>
    private static PlayerState PickTarget(PlayerCharacter pc, PlayerState st, PlayerArms arms, bool left)
    {
        // My own aim ray: camera forward against the direction to the target.
        Transform cam = null;
        try { cam = pc.cameraTransform; } catch { }
        if (cam == null) { var m = Camera.main; if (m != null) cam = m.transform; }
        if (cam == null) return null;
        // Distance is measured from my shoulder on the scratching side.
        var mySpline = left ? arms.leftArmLimbSpline : arms.rightArmLimbSpline;
        // Distance is measured from the spline start, or from the camera when that is missing.
        Vector3 shoulder = mySpline != null && mySpline.startTransform != null ? mySpline.startTransform.position : cam.position;
        float angle = ScratchPlugin.AimAngle.Value, range = ScratchPlugin.Range.Value;
        PlayerState best = null;
        float bestAng = 999f;
        foreach (var kv in _states)
        {
            var s = kv.Value;
            if (s == st || s.pc == null) continue;
            // Players not seen for more than five frames are skipped.
            if (Time.frameCount - s.lastSeenFrame > 5) continue;  // left the game / out of relevance
            Vector3 centre;
            // No hand is passed, so this cache keeps the default hand radius.
            try { centre = BumCentre(GetCache(s.pc, null), RootOf(s.pc)); } catch { continue; }
            float dist = Vector3.Distance(centre, shoulder);
            float ang = Vector3.Angle(cam.forward, centre - cam.position);
            // Aiming at the head or at the middle between head and bum counts too.
            try
            {
                Transform head = s.pc.registry != null ? s.pc.registry.headBone : null;
                Vector3 headP = head != null ? head.position : centre + Vector3.up * .6f;
                // The angle is the smallest of those to the bum, the head (or 0.6 above the bum
                // when there is no head bone) and their midpoint.
                ang = Mathf.Min(ang, Vector3.Angle(cam.forward, headP - cam.position));
                ang = Mathf.Min(ang, Vector3.Angle(cam.forward, (headP + centre) * .5f - cam.position));
            }
            catch { }
            bool current = s == st.victim;
            bool match = current
                ? dist < range * 1.3f && ang < angle * 2.5f // once targeted, a wider bubble
                : dist < range && ang < angle;
            // Logged only on frames that are multiples of 32, to limit output.
            if (ScratchPlugin.DebugLog.Value && st.held && !current && (Time.frameCount & 31) == 0)
                ScratchPlugin.L.LogInfo($"[BWScratch] aim check {s.name}: angle={ang:0}deg (limit {angle:0}) dist={dist:0.00}m (limit {range:0.00}) -> {(match ? "target" : "no")}");
            if (!match) continue;
            if (current) return s;
            if (ang < bestAng) { best = s; bestAng = ang; }
        }
        return best;
    }

    /// <summary>
    /// RecordAction on the sleeper does the waking; localIsSleeping is read only for the log.
    /// </summary>
    private static void KeepAwake(PlayerCharacter pc, PlayerState st)
    {
        try
        {
            var sl = pc.sleeper;
            if (sl == null) { Once("nosleeper", "[BWScratch] PlayerCharacter.sleeper is null, cannot wake"); return; }
            bool wasSleeping = false;
            try { wasSleeping = sl.localIsSleeping; } catch { }
            sl.RecordAction();
            // st.weight is still last frame's value when called from AfterArmsLateUpdate, so this
            // logs only on a hold that starts from zero weight.
            if (wasSleeping && ScratchPlugin.DebugLog.Value && st.weight <= 0f)
                ScratchPlugin.L.LogInfo($"[BWScratch] was asleep, RecordAction() called (timeTilSleep={sl.timeTilSleep:0.#}s)");
        }
        catch (Exception e) { Once("wake", "[BWScratch] wake error: " + e.Message); }
    }

    /// <summary>
    /// Needs nonceReady and a target. Example: targetNetLow 6 with players of netId 6 at 2 m and 38
    /// at 1 m picks the one with 38, since 38 &amp; 31 is also 6 and it is nearer. Only players
    /// within 3 m of the scratcher qualify.
    /// </summary>
    private static PlayerState ResolveVictim(PlayerState st)
    {
        // The closest player within 3 m of the scratcher whose netId matches the target's low bits.
        if (st.targetNetLow < 0 || !st.nonceReady || st.pc == null) return null;
        Vector3 scratcherPos;
        try { scratcherPos = st.pc.transform.position; } catch { return null; }
        PlayerState victim = null;
        float best = 3f;
        foreach (var kv in _states)
        {
            var s = kv.Value;
            if (s == st || s.pc == null) continue;
            if (Time.frameCount - s.lastSeenFrame > 5) continue;
            if ((int)(s.netId & 31u) != st.targetNetLow) continue;
            float d; try { d = Vector3.Distance(s.pc.transform.position, scratcherPos); } catch { continue; }
            if (d < best) { best = d; victim = s; }
        }
        if (victim == null && ScratchPlugin.DebugLog.Value)
            Once("novictim" + st.name + st.targetNetLow, $"[BWScratch] rx {st.name}: no player with netId%32={st.targetNetLow} nearby, scratching own bum instead");
        return victim;
    }

    private static Transform RootOf(PlayerCharacter pc)
    {
        // Any exception falls back to the PlayerCharacter transform.
        try { if (pc.registry != null && pc.registry.root != null) return pc.registry.root; } catch { }
        return pc.transform;
    }

    // Scratched: the victim gets a reaction (eyes), an optional startle and startle sound, and is woken.
    private static void MarkScratched(PlayerState v, PlayerState s)
    {
        float t = Time.unscaledTime;
        // Calls come every held frame and refresh scratchedLast, so a new reaction is rolled only
        // after a gap of more than 0.5 s.
        if (t - v.scratchedLast > .5f)
        {
            // The seed depends only on the scratcher netId, the victim netId and the nonce.
            uint seed = ScratchFace.Seed(s.netId, v.netId, s.nonce);
            v.reaction = ScratchFace.Reaction(seed);
            v.scratchedStart = Time.time; v.scratchedHz = s.pose.hz;
            v.scratchedBy = s.name;
            bool startle = ScratchPlugin.Startle.Value && ScratchPlugin.StartleSeconds.Value > 0f;
            // Setting startleUntil to now means no startle time remains.
            v.startleUntil = startle ? t + ScratchPlugin.StartleSeconds.Value : t;
            bool startleSound = false;
            if (ScratchPlugin.StartleSound.Value && v.pc != null)
            {
                try
                {
                    var pa = v.pc.playerAudio;
                    var clip = pa != null ? pa.snatchReactionSound : null;
                    if (clip != null)
                    { startleSound = clip.Play(Vector3.zero, v.pc, null, true, v.pc.kernal) != null; }
                    else Once("nosnd", "[BWScratch] snatchReactionSound not found, no startle sound");
                }
                catch (Exception e) { Once("snd", "[BWScratch] startle sound failed: " + e.Message); }
            }
            if (ScratchPlugin.DebugLog.Value) ScratchPlugin.L.LogInfo($"[BWScratch] react {v.name}: scratched by {s.name}, eyes '{v.reaction.name}' startle={startle} sound={startleSound} seed=0x{seed:X8} nonce={s.nonce} f{Time.frameCount}");
        }
        v.scratchedLast = t;
        // Only the local player's sleeper is woken on this client.
        if (ScratchPlugin.WakeUp.Value && IsLocal(v.pn) && v.pc != null) KeepAwake(v.pc, v);
    }

    private static void PoseArm(PlayerArms arms, PlayerCharacter pc, PlayerState st, bool local, bool holding)
    {
        Pose p = st.pose;
        bool left = p.left;
        // Arm side comes from the pose; the other arm is only held in place.
        Transform hand  = left ? arms.leftHand         : arms.rightHand;
        LimbSpline spl = left ? arms.leftArmLimbSpline : arms.rightArmLimbSpline;
        Transform other = left ? arms.rightHand        : arms.leftHand;           // the other hand
        LimbSpline splO = left ? arms.rightArmLimbSpline: arms.leftArmLimbSpline;
        if (hand == null || spl == null) { Once("nohand", "[BWScratch] hand or arm spline is null"); return; }
        Transform elbowT = spl.handleTransform, shoulder = spl.startTransform;
        if (elbowT == null || shoulder == null) { Once("noelbow", "[BWScratch] spline start/handle is null"); return; }

        // Body directions (world, horizontal); right is mirrored for the left hand.
        Transform root = pc.registry != null && pc.registry.root != null ? pc.registry.root : pc.transform;
        Vector3 fwd = root.forward; fwd.y = 0f;
        // A near-vertical forward falls back to world forward before normalising.
        if (fwd.sqrMagnitude < .0001f) fwd = Vector3.forward; fwd.Normalize();
        Vector3 back = -fwd;
        // right = up × fwd, negated for the left hand, so pose angles mirror between the hands.
        Vector3 right = Vector3.Cross(Vector3.up, fwd); if (left) right = -right;
        Vector3 up = Vector3.up;

        Cache own = GetCache(pc, hand);
        Vector3 shoulderP = shoulder.position;
        PlayerState vic = st.victim;
        Cache c = own;
        Vector3 centre;
        // If the victim's cache or centre throws, the own bum is used instead.
        if (vic != null && vic.pc != null)
        {
            try { c = GetCache(vic.pc, null); centre = BumCentre(c, RootOf(vic.pc)); }
            catch { vic = null; c = own; centre = BumCentre(own, root); }
        }
        else { vic = null; centre = BumCentre(own, root); }

        // Other hand: held at the engine's rest pose of this frame.
        string otherSrc = "-";
        Vector3 otherBefore = Vector3.zero, otherAfter = Vector3.zero;
        // Only for the local player when HoldOtherArm is on and no item is held: the other arm
        // goes back to this frame's rest pose and its spline is rebuilt.
        if (local && ScratchPlugin.HoldOtherArm.Value && !holding && other != null && splO != null)
        {
            Transform oelbow = splO.handleTransform;
            otherBefore = other.position;
            RestPose(Rec(splO), otherBefore, oelbow != null ? oelbow.position : Vector3.zero, out otherAfter, out Vector3 otherElbow, out otherSrc);
            other.position = otherAfter;
            if (oelbow != null) oelbow.position = otherElbow;
            try { splO.Refresh(); } catch (Exception e) { Once("refreshother", "[BWScratch] other spline.Refresh failed: " + e.Message); }
        }

        // Offset from the bum surface: the hand radius, less the harder the press.
        float off = own.handR * (1f - p.press);
        float elev = p.handElev * Mathf.Deg2Rad;
        Vector3 dir, handBase, elbowBase;
        float reach;
        if (vic == null)
        {
            // Own bum: the pose angles set the direction around the body.
            float a = p.handAngle * Mathf.Deg2Rad;
            // Angle 0 and elevation 0 point straight back, angle 90 points right (mirrored for the
            // left hand), and elevation 90 points up.
            dir = ((back * Mathf.Cos(a) + right * Mathf.Sin(a)) * Mathf.Cos(elev) + up * Mathf.Sin(elev)).normalized;
            handBase = centre + dir * (SurfaceDist(c, dir) + off); // on the bum surface
            float a2 = p.elbowAngle * Mathf.Deg2Rad, e2 = p.elbowElev * Mathf.Deg2Rad;
            Vector3 dir2 = ((back * Mathf.Cos(a2) + right * Mathf.Sin(a2)) * Mathf.Cos(e2) + up * Mathf.Sin(e2)).normalized;
            // elbowRadius scales the surface distance; 1.5 puts the elbow half a surface distance
            // beyond the surface.
            elbowBase = centre + dir2 * (SurfaceDist(c, dir2) * p.elbowRadius);
            reach = ScratchPlugin.MaxReach.Value;
        }
        else
        {
            // Target's bum: the side facing me, at the same elevation and press depth.
            Vector3 toMe = shoulderP - centre; toMe.y = 0f;
            // If the shoulder is right above the centre, the facing side falls back to the body's
            // back.
            if (toMe.sqrMagnitude < .0001f) toMe = back; toMe.Normalize();
            dir = (toMe * Mathf.Cos(elev) + up * Mathf.Sin(elev)).normalized;
            handBase = centre + dir * (SurfaceDist(c, dir) + off);
            // Places the elbow halfway from shoulder to hand, moved 0.12 to the mirrored right and
            // 0.05 up.
            elbowBase = shoulderP + (handBase - shoulderP) * .5f + right * .12f + up * .05f; // elbow outside
            reach = ScratchPlugin.Reach.Value;
        }

        // gesture: move the hand around dir (perpendicular axes from dir and up)
        float t = (Time.time - st.startTime) * p.hz * Mathf.PI * 2f;
        float amp = p.amp;
        Vector3 dirAxis = Vector3.Cross(up, dir).normalized;
        Vector3 perpAxis = Vector3.Cross(dir, dirAxis).normalized;
        float dirs = p.dir * Mathf.Deg2Rad;
        // A sine sway along an axis across dir, turned by p.dir degrees, plus an in-out term at
        // twice the rate and 15% of the amplitude. When dir points straight up, both cross axes
        // are zero and only the in-out term is left.
        Vector3 wobble = (perpAxis * Mathf.Cos(dirs) + dirAxis * Mathf.Sin(dirs)) * (Mathf.Sin(t) * amp) + dir * (Mathf.Cos(t * 2f) * amp * .15f);

        Vector3 handTarget = handBase + wobble;
        Vector3 elbowTarget = elbowBase + wobble * .5f;
        Vector3 toHand = handTarget - shoulderP;
        // Hand targets beyond reach from the shoulder are pulled back onto that sphere.
        if (toHand.magnitude > reach) handTarget = shoulderP + toHand.normalized * reach;

        Vector3 gameHand = hand.position, gameElbow = elbowT.position;
        ArmRec rec = Rec(spl); RestPose(rec, gameHand, gameElbow, out Vector3 restHand, out Vector3 restElbow, out string restSrc);
        // SmoothStep eases the weight; 0.25 becomes 0.15625 and 0.5 stays 0.5.
        float sw = Mathf.SmoothStep(0f, 1f, st.weight);
        Vector3 handPos = Vector3.Lerp(restHand, handTarget, sw);
        Vector3 elbowPos = Vector3.Lerp(restElbow, elbowTarget, sw);
        // Applied after blending, so partial blends never sink into the bum; the elbow stays 5 cm
        // out.
        handPos = KeepOutside(c, handPos, centre, off);
        elbowPos = KeepOutside(c, elbowPos, centre, .05f);
        hand.position = handPos;
        elbowT.position = elbowPos;
        // Refresh rebuilds the spline from the moved transforms.
        try { spl.Refresh(); } catch (Exception e) { Once("refreshcall", "[BWScratch] spline.Refresh failed: " + e.Message); }

        if (local)
        {
            // The first-person arm gets the blended positions for another player. For the own bum
            // it gets unblended targets kept outside, plus sw to blend from its own current pose.
            if (vic != null) PoseLocalArm(arms, left, handPos, elbowPos, shoulderP, st);
            else PoseLocalArmOwn(arms, left, KeepOutside(c, handTarget, centre, off), KeepOutside(c, elbowTarget, centre, .05f), shoulderP, sw, st);
        }

        if (local && ScratchPlugin.DebugMarker.Value)
        {
            try
            {
                // Markers show the unblended targets, not the blended hand.
                if (_markerHand == null) _markerHand = MakeMarker("BWScratchMarkerHand", .05f, new Color(.85f, .85f, .85f));
                if (_markerElbow == null) _markerElbow = MakeMarker("BWScratchMarkerElbow", .04f, new Color(.25f, .25f, .25f));
                _markerHand.SetActive(true);
                _markerHand.transform.position = handTarget;
                _markerElbow.SetActive(true);
                _markerElbow.transform.position = elbowTarget;
            }
            catch (Exception e) { Once("marker", "[BWScratch] marker error: " + e.Message); }
        }

        if (ScratchPlugin.DebugLog.Value)
        {
            st.framesLogged++; int f = st.framesLogged;
            string who = local ? "local" : st.name;
            if (f == 1)
            {   // geometry diagnostics, once per activation
                string geo = "bum=null";
                try
                {
                    if (c.bum != null)
                    {
                        geo = $"surfBack={SurfaceDist(c, back):0.000} surfSide={SurfaceDist(c, right):0.000} surfUp={SurfaceDist(c, up):0.000} handR={c.handR:0.000} meshExt={c.bumLocal.extents} lossy={c.bum.transform.lossyScale} rendExt={c.bum.bounds.extents} bumObj={c.bum.transform.parent?.name}/{c.bum.name}";
                    }
                }
                catch (Exception e) { geo = "geo err " + e.Message; }
                ScratchPlugin.L.LogInfo($"[BWScratch] {who} f{Time.frameCount} {(left ? "Left" : "Right")} target={(vic != null ? vic.name : "own bum")} centre={centre} shoulder={shoulderP} {geo} handTarget={handTarget} elbowTarget={elbowTarget} reach={(handTarget - shoulderP).magnitude:0.00} pose: angle={p.handAngle:0} elev={p.handElev:0} press={p.press:0.00} elbow={p.elbowAngle:0}/{p.elbowElev:0}/{p.elbowRadius:0.00} amp={p.amp:0.000} hz={p.hz:0.0} dir={p.dir:0} eyes={p.EyesText}");
            }
            // Logs activation frames 1–3, 5, 10, 20, 40, 80 and 160 only.
            if (f <= 3 || f == 5 || f == 10 || f == 20 || f == 40 || f == 80 || f == 160) ScratchPlugin.L.LogInfo($"[BWScratch] {who} n{f} f{Time.frameCount} t={Time.unscaledTime - st.startTime:0.000}s w={sw:0.00} rest[{restSrc}]={restHand} postGame={gameHand} refreshes={(rec.refreshFrame == Time.frameCount ? rec.refreshes : 0)} -> hand={handPos} (to target {((handPos - handTarget).magnitude):0.000}) | other[{otherSrc}] {otherBefore} -> {otherAfter}");
        }
    }

    /// <summary>
    /// Moves the first-person arm to the body hand target, limited by Reach from the first-person
    /// shoulder. The elbow goes to the midpoint of that shoulder-to-goal line, shifted by the body
    /// elbow's offset from the body shoulder–hand midpoint. Example: a body elbow 0.12 right of its
    /// midpoint puts the local elbow 0.12 right of the local midpoint.
    /// </summary>
    private static void PoseLocalArm(PlayerArms arms, bool left, Vector3 handWorld, Vector3 elbowWorld, Vector3 bodyShoulder, PlayerState st)
    {
        try
        {
            Transform localHand = left ? arms.localLeftHand : arms.localRightHand;       // first-person arm
            LimbSpline localSpl = left ? arms.localLeftArmSpline : arms.localRightArmSpline;
            if (localHand == null || localSpl == null) { Once("nolocalarm", "[BWScratch] local arm not found, first-person hand will not reach"); return; }
            Transform ls = localSpl.startTransform, lh = localSpl.handleTransform;
            Vector3 shoulderLocal = ls != null ? ls.position : bodyShoulder;
            Vector3 want = handWorld - shoulderLocal;
            float reach = ScratchPlugin.Reach.Value;
            Vector3 goal = want.magnitude > reach ? shoulderLocal + want.normalized * reach : handWorld;
            Vector3 elbowGoal = shoulderLocal + (goal - shoulderLocal) * .5f + (elbowWorld - (bodyShoulder + (handWorld - bodyShoulder) * .5f));
            if (ScratchPlugin.DebugLog.Value && st.framesLogged == 1) ScratchPlugin.L.LogInfo($"[BWScratch] local arm: shoulder={shoulderLocal} (body shoulder {bodyShoulder}) hand {localHand.position} -> {goal} elbow {(lh != null ? lh.position.ToString() : "-")} -> {elbowGoal} reach={want.magnitude:0.00}");
            localHand.position = goal;
            if (lh != null) lh.position = elbowGoal;
            try { localSpl.Refresh(); } catch (Exception e) { Once("refreshlocal", "[BWScratch] local spline.Refresh failed: " + e.Message); }
        }
        catch (Exception e) { Once("localarm", "[BWScratch] local arm error: " + e.Message); }
    }

    // First-person arm toward the own bum, blended by weight w from its current pose.
    private static void PoseLocalArmOwn(PlayerArms arms, bool left, Vector3 handWorld, Vector3 elbowWorld, Vector3 bodyShoulder, float w, PlayerState st)
    {
        try
        {
            Transform localHand = left ? arms.localLeftHand : arms.localRightHand;
            LimbSpline localSpl = left ? arms.localLeftArmSpline : arms.localRightArmSpline;
            if (localHand == null || localSpl == null) { Once("nolocalarm", "[BWScratch] local arm not found, first-person hand will not move"); return; }
            Transform ls = localSpl.startTransform, lh = localSpl.handleTransform;
            Vector3 shoulderLocal = ls != null ? ls.position : bodyShoulder;
            Vector3 want = handWorld - shoulderLocal;
            float reach = ScratchPlugin.Reach.Value;
            Vector3 goal = want.magnitude > reach ? shoulderLocal + want.normalized * reach : handWorld;
            Vector3 elbowGoal = shoulderLocal + (goal - shoulderLocal) * .5f + (elbowWorld - (bodyShoulder + (handWorld - bodyShoulder) * .5f));
            Vector3 handNow = localHand.position;
            Vector3 elbowNow = lh != null ? lh.position : elbowGoal;
            Vector3 handOut = Vector3.Lerp(handNow, goal, w);
            Vector3 elbowOut = Vector3.Lerp(elbowNow, elbowGoal, w);
            if (ScratchPlugin.DebugLog.Value && st.framesLogged == 1) ScratchPlugin.L.LogInfo($"[BWScratch] local arm (own bum): shoulder={shoulderLocal} (body shoulder {bodyShoulder}) hand {handNow} -> {goal} elbow {elbowNow} -> {elbowGoal} reach={want.magnitude:0.00}");
            localHand.position = handOut;
            if (lh != null) lh.position = elbowOut;
            try { localSpl.Refresh(); } catch (Exception e) { Once("refreshlocal", "[BWScratch] local spline.Refresh failed: " + e.Message); }
        }
        catch (Exception e) { Once("localarmown", "[BWScratch] local arm (own bum) error: " + e.Message); }
    }

    // Visible debug sphere for the hand / elbow targets.
    private static GameObject MakeMarker(string name, float size, Color color)
    {
        // The collider is removed so the sphere takes no part in physics; Unity's Destroy takes
        // effect at the end of the frame.
        GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        g.name = name;
        Collider col = g.GetComponent<Collider>(); if (col != null) Destroy(col);
        g.transform.localScale = Vector3.one * size;
        // Reading material gives this renderer its own material instance before it is tinted.
        try { var mr = g.GetComponent<MeshRenderer>(); if (mr != null && mr.material != null) mr.material.color = color; } catch { }
        return g;
    }
}
