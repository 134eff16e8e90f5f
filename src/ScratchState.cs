using UnityEngine;

namespace BWScratch;

/// <summary>
/// One per player object. Everything that differs between players lives here.
/// </summary>
internal class PlayerState
{
    public bool held;
    /// <summary>
    /// Runs for each new instance, so every player starts with its own pose built from config.
    /// </summary>
    public Pose pose = Pose.FromConfig();
    public float weight;
    public int framesLogged; // capped per-player diagnostics
    public float startTime;  // for the rhythm phase of the eyes
    public int validFrames;
    public int lastRaw = int.MinValue;
    public float lastValidTime;
    public bool rxScratching;
    public bool eyesOverriding;
    public string name = "?";
    public PlayerCharacter pc;
    public PlayerNetworking pn;
    public uint netId;
    public int gameEyeL = -1, gameEyeR = -1;
    public int lastSeenFrame = -1, targetNetLow = -1;
    public bool targetOther;
    /// <summary>
    /// Starts at -999 rather than zero, placing the last scratch far before any real time value.
    /// </summary>
    public float scratchedLast = -999f;
    public float scratchedHz = 4f;
    public string scratchedBy = "";
    public int nonce;
    public bool nonceReady;
    public float scratchedStart;
    public PlayerState victim;
    // The reaction a scratch last left on this player's eyes.
    public float startleUntil;
    public EyeCombo reaction;
}
