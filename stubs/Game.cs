// Stand-in for the game Big Walk: the player parts that the plug-in reads and poses, the five methods it patches,
// and the host's part of a run: spawning a player and playing one frame. No walking, physics, voice or drawing.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public enum PlayerEyeMood { Circle, Line, Wobbly, Sleeping, Squint, Ring, Dead, SmallCircle, Square, ThickRing, Spiral }

public class PlayerCharacter : MonoBehaviour
{
    public PlayerNetworking playerNetworking;
    public PlayerHands hands;
    public PlayerRegistry registry;
    public Transform cameraTransform;
    public PlayerSleeper sleeper;
    public PlayerAudio playerAudio;
    public object kernal;
    public PlayerAnimatables animatables;
    public PlayerArms arms;
    public PlayerEyes eyes;
}

public class PlayerRegistry
{
    public Transform root, armUprightBone, headBone;
}

public class PlayerSleeper
{
    public bool localIsSleeping;
    public float timeTilSleep;

    public void RecordAction()
    {
        localIsSleeping = false;
        timeTilSleep = 60f;
    }
}

public class PlayerAudio
{
    public SoundEffect snatchReactionSound = new();
}

public class SoundEffect
{
    /// <summary>How often this sound was started.</summary>
    public int plays;

    public object Play(Vector3 offset, PlayerCharacter at, object source, bool follow, object kernal)
    {
        plays++;
        return this;
    }
}

public class PlayerAnimatables
{
    public bool overrideDefaultEyeMood;
    public PlayerEyeMood eyeMood;
}

public class LimbSpline : MonoBehaviour
{
    public Transform startTransform, handleTransform, endTransform;

    /// <summary>Rebuilds the arm between shoulder, elbow and hand; nothing is drawn here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh() { }
}

public class PlayerArms : MonoBehaviour
{
    public PlayerCharacter playerCharacter;
    public Transform rightHand, leftHand, localRightHand, localLeftHand;
    public LimbSpline rightArmLimbSpline, leftArmLimbSpline, localRightArmSpline, localLeftArmSpline;

    /// <summary>The game's arm pose: each hand hangs a little in front of and outside its shoulder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        Transform cam = playerCharacter.cameraTransform;
        Vector3 camRight = Vector3.Cross(Vector3.up, cam.forward).normalized;
        localRightArmSpline.startTransform.position = cam.position + camRight * .2f - Vector3.up * .25f;
        localLeftArmSpline.startTransform.position = cam.position - camRight * .2f - Vector3.up * .25f;
        Hang(rightArmLimbSpline, playerCharacter.transform.forward);
        Hang(leftArmLimbSpline, playerCharacter.transform.forward);
        Hang(localRightArmSpline, cam.forward);
        Hang(localLeftArmSpline, cam.forward);
    }

    void Hang(LimbSpline s, Vector3 forward)
    {
        Vector3 shoulder = s.startTransform.position, side = shoulder - playerCharacter.transform.position;
        side.y = 0f;
        side.Normalize();
        s.endTransform.position = shoulder + side * .05f + forward * .1f - Vector3.up * .42f;
        s.handleTransform.position = (shoulder + s.endTransform.position) * .5f + side * .05f;
        s.Refresh();
    }
}

public class PlayerNetworking : NetworkBehaviour
{
    public string username;

    /// <summary>The echo amount the server keeps for this player and syncs to every copy of it.</summary>
    public float echoAmount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CmdSetEchoAmount(float amount) => echoAmount = amount;
}

public class PlayerEyes : MonoBehaviour
{
    public PlayerCharacter playerCharacter;

    /// <summary>The moods the eyes last took: what shows.</summary>
    public PlayerEyeMood left, right;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEyeMood(PlayerEyeMood leftMood, PlayerEyeMood rightMood)
    {
        left = leftMood;
        right = rightMood;
    }
}

public class PlayerHands : MonoBehaviour
{
    public PlayerCharacter playerCharacter;
    public bool isHoldingSomething;

    /// <summary>The game's reaction to being snatched: its sound.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReactSnatched() => playerCharacter.playerAudio.snatchReactionSound.Play(Vector3.zero, playerCharacter, null, true, playerCharacter.kernal);
}

/// <summary>The host's part of a run: players in the world, and the frames.</summary>
public static class Game
{
    public const float FrameTime = 1f / 60f;
    public const string BumName = "BodyBall_LOD0 - bottom";
    public static readonly Vector3 BumSize = new Vector3(.3f, .28f, .28f);

    public static readonly List<PlayerCharacter> Players = new();

    /// <summary>A player standing at a place, facing a way; the local one starts asleep.</summary>
    public static PlayerCharacter Spawn(string username, uint netId, bool local, Vector3 at, Vector3 facing)
    {
        var go = new GameObject(username);
        Transform root = go.transform;
        root.position = at;
        root.forward = facing;
        Transform Part(string name, Transform parent, float x, float y, float z, Vector3? mesh = null)
        {
            Transform t = new GameObject(name).transform;
            t.parent = parent;
            t.position = root.TransformPoint(new Vector3(x, y, z));
            t.forward = facing;
            if (mesh != null)
            {
                t.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds { extents = mesh.Value } };
                t.gameObject.AddComponent<MeshRenderer>();
            }
            return t;
        }
        LimbSpline Arm(string name, Transform shoulderParent, float x, float y)
        {
            LimbSpline s = new GameObject(name).AddComponent<LimbSpline>();
            s.transform.parent = root;
            s.startTransform = Part(name + "Shoulder", shoulderParent, x, y, 0f);
            s.handleTransform = Part(name + "Elbow", s.transform, x, y - .2f, 0f);
            s.endTransform = Part(name + "Hand", s.transform, x, y - .4f, 0f);
            Part(name + "HandMesh", s.endTransform, x, y - .4f, 0f, Vector3.one * .06f);
            return s;
        }

        var pc = go.AddComponent<PlayerCharacter>();
        Transform pelvis = Part("Pelvis", root, 0f, .6f, 0f);
        Part(BumName, pelvis, 0f, .6f, 0f, BumSize);
        pc.registry = new PlayerRegistry { root = root, armUprightBone = Part("ArmUpright", pelvis, 0f, .9f, 0f), headBone = Part("Head", root, 0f, 1.4f, 0f) };
        pc.cameraTransform = Part("Camera", root, 0f, 1.5f, 0f);
        pc.sleeper = new PlayerSleeper { localIsSleeping = local };
        pc.playerAudio = new PlayerAudio();
        pc.animatables = new PlayerAnimatables();
        pc.playerNetworking = go.AddComponent<PlayerNetworking>();
        pc.playerNetworking.username = username;
        pc.playerNetworking.netId = netId;
        pc.playerNetworking.isLocalPlayer = local;
        pc.hands = go.AddComponent<PlayerHands>();
        pc.hands.playerCharacter = pc;
        pc.eyes = go.AddComponent<PlayerEyes>();
        pc.eyes.playerCharacter = pc;
        pc.arms = go.AddComponent<PlayerArms>();
        PlayerArms arms = pc.arms;
        arms.playerCharacter = pc;
        arms.rightArmLimbSpline = Arm("RightArm", pc.registry.armUprightBone, .33f, 1.05f);
        arms.leftArmLimbSpline = Arm("LeftArm", pc.registry.armUprightBone, -.33f, 1.05f);
        arms.localRightArmSpline = Arm("LocalRightArm", pc.cameraTransform, .2f, 1.25f);
        arms.localLeftArmSpline = Arm("LocalLeftArm", pc.cameraTransform, -.2f, 1.25f);
        arms.rightHand = arms.rightArmLimbSpline.endTransform;
        arms.leftHand = arms.leftArmLimbSpline.endTransform;
        arms.localRightHand = arms.localRightArmSpline.endTransform;
        arms.localLeftHand = arms.localLeftArmSpline.endTransform;
        Players.Add(pc);
        return pc;
    }

    /// <summary>For a run's reports: how far a point is from a player's bum surface, negative inside.</summary>
    public static float BumGap(PlayerCharacter p, Vector3 at)
    {
        Transform bum = p.GetComponentsInChildren<Renderer>(true).First(r => r.name == BumName).transform;
        Vector3 l = bum.InverseTransformVector(at - bum.position);
        float m = (at - bum.position).magnitude, k = new Vector3(l.x / BumSize.x, l.y / BumSize.y, l.z / BumSize.z).magnitude;
        return m - m / k;
    }

    /// <summary>One frame: the clock, every behaviour's Update(), every player's arms, then the eyes the game wants.</summary>
    public static void Frame()
    {
        Time.Advance(FrameTime);
        foreach (MonoBehaviour b in MonoBehaviour.Live)
            b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
        // Only the arms get LateUpdate here, after every Update. Unity calls LateUpdate on every
        // enabled behaviour that defines one.
        foreach (PlayerCharacter pc in Players) pc.arms.LateUpdate();
        foreach (PlayerCharacter pc in Players)
        {
            PlayerEyeMood mood = pc.sleeper.localIsSleeping ? PlayerEyeMood.Sleeping : PlayerEyeMood.Circle;
            pc.eyes.SetEyeMood(mood, mood);
        }
    }
}
