using UnityEngine;

namespace BWScratch;

/// <summary>
/// Shares the local player's scratch with other players who have the mod, one <see cref="Wire"/> frame
/// at a time in the low bits of the game's echo amount, and reads theirs back from the synced value.
///
/// In turn: the state (id 0: bit0 scratching, bit1 left hand, bit2 another player's bum), the pose
/// (ids 1-9), the eyes (<see cref="Pose.EyeIds"/>), and while the target is another player the low bits
/// of their netId (14) and the nonce (15).
/// </summary>
internal static class ScratchNet
{
    const int TargetId = 14, NonceId = 15;
    const float Tail = 1f;    // seconds of frames after a stop, so that the stop is seen
    const float Timeout = 1f; // seconds without a valid frame before a remote scratch ends
    const int Trust = 3;      // valid frames in a row before a player counts as having the mod

    private static int _frame = -1; // the frame the next echo command carries, -1 = none
    private static int _state, _slot;
    private static float _until;
    private static float _echo;     // the game's own echo amount, before any frame
    private static bool _echoKnown, _own;

    /// <summary>Sends the local player's next frame through the game's echo command.</summary>
    public static void Update(PlayerNetworking pn, PlayerState st)
    {
        // Cleared first, so that when nothing is sent this update, the game's own echo commands go
        // out without a frame.
        _frame = -1;
        if (!ScratchPlugin.ShareWithOthers.Value || pn == null) return;
        float now = Time.unscaledTime;
        int state = (st.held ? 1 : 0) | (st.pose.left ? 2 : 0) | (st.targetOther ? 4 : 0);
        if (state != _state) { _state = state; _slot = 0; } // a change goes out first
        // Frames go on for Tail seconds after release so the cleared state gets through. Before
        // the first scratch _until is 0, so nothing is sent.
        if (st.held) _until = now + Tail;
        if (now >= _until) return;

        int[] eyes = st.pose.EyeIds;
        // Example: custom eyes with another player as target give n = 10 + 4 + 2 = 16, and slots
        // 14 and 15 send the target and then the nonce.
        int n = 10 + eyes.Length + (st.targetOther ? 2 : 0), i = _slot++ % n;
        int id = i < 10 ? i : i < 10 + eyes.Length ? eyes[i - 10] : i == 10 + eyes.Length ? TargetId : NonceId;
        int val = id == 0 ? state : id == TargetId ? st.targetNetLow : id == NonceId ? st.nonce : Pose.Quantise(id, st.pose.Get(id));
        _frame = Wire.Pack(id, val);
        if (ScratchPlugin.DebugLog.Value) ScratchPlugin.L.LogInfo($"[BWScratch] tx id={id} val={val} f{Time.frameCount}");

        // _own marks this call as the plug-in's own, so OnOutgoingEcho keeps _echo as the game's
        // value. The finally clears it even when the command throws.
        if (!_echoKnown) { _echo = pn.echoAmount; _echoKnown = true; }
        _own = true;
        try { pn.CmdSetEchoAmount(_echo); }
        finally { _own = false; }
    }

    /// <summary>The echo amount as sent: the game's value, with the pending frame in its low bits.</summary>
    public static float OnOutgoingEcho(PlayerNetworking pn, float amount)
    {
        if (pn == null || !pn.isLocalPlayer) return amount;
        if (!_own) { _echo = amount; _echoKnown = true; }
        return _frame < 0 ? amount : Wire.Encode(amount, _frame);
    }

    /// <summary>Takes a new frame from another player's synced echo amount, and whether they scratch now.</summary>
    public static void Receive(PlayerNetworking pn, PlayerState st)
    {
        float now = Time.unscaledTime;
        int raw = Wire.FrameOf(pn.echoAmount);
        // Only a changed value counts as a new frame. An invalid one resets the count, so Trust
        // needs three valid frames in a row.
        if (raw != st.lastRaw)
        {
            st.lastRaw = raw;
            if (Wire.Unpack(raw, out int id, out int val))
            {
                st.validFrames++;
                st.lastValidTime = now;
                Apply(st, id, val);
                if (ScratchPlugin.DebugLog.Value) ScratchPlugin.L.LogInfo($"[BWScratch] rx {st.name} id={id} val={val} f{Time.frameCount}");
            }
            else st.validFrames = 0;
        }
        st.held = st.rxScratching && st.validFrames >= Trust && now - st.lastValidTime < Timeout;
    }

    private static void Apply(PlayerState st, int id, int val)
    {
        switch (id)
        {
            case 0:
                st.rxScratching = (val & 1) != 0;
                st.pose.left = (val & 2) != 0;
                st.targetOther = (val & 4) != 0;
                // -1 marks no target.
                if (!st.targetOther) st.targetNetLow = -1;
                break;
            case TargetId:
                // The target goes out just before the nonce, so a new target is followed by its
                // nonce one frame later.
                if (val != st.targetNetLow) st.nonceReady = false; // a new target waits for its nonce
                st.targetNetLow = val;
                break;
            case NonceId:
                st.nonce = val;
                st.nonceReady = true;
                break;
            default:
                st.pose.Set(id, Pose.Dequantise(id, val));
                break;
        }
    }
}
