using System.Linq;
using UnityEngine;
using Xunit;
using static BWScratch.Tests.Host;

namespace BWScratch.Tests;

public class ScratchJobTests
{
    const int BlendInFrames = 19, BlendOutFrames = 22; // 0.3 s and 0.35 s at 60 frames a second, and one more

    [Fact]
    public void Load_logs_every_setting_and_applies_every_patch()
    {
        // The version, key, hand and every default appear verbatim here, so changing any of them
        // breaks this test.
        Assert.Contains("1.0.2 loaded. Hold Quote to scratch with the Right hand. share=True show=True eyes=True mode=Random", LoadLog);
        Assert.DoesNotContain("failed", LoadLog);
    }

    [Theory]
    [InlineData(ScratchHand.Right)]
    [InlineData(ScratchHand.Left)]
    public void Holding_the_key_rubs_the_own_bum_with_the_set_hand_and_lets_go(ScratchHand side)
    {
        With(ScratchPlugin.Hand, side, () =>
        {
            var (you, _) = World();
            bool left = side == ScratchHand.Left;
            Transform hand = left ? you.arms.leftHand : you.arms.rightHand, otherHand = left ? you.arms.rightHand : you.arms.leftHand;
            Transform firstPerson = left ? you.arms.localLeftHand : you.arms.localRightHand;
            Vector3 handRest = hand.position, otherRest = otherHand.position;

            Play(BlendInFrames, true);
            // The 16 samples span 15 frames, so rub[0] and rub[15] are one full rub apart.
            Vector3[] rub = Enumerable.Range(0, 16).Select(_ => { Play(1, true); return hand.position; }).ToArray();
            // The hand's radius shrinks with Press. For example, Press 0.5 gives a 0.03 gap from
            // the bum surface.
            float handR = .06f * (1f - ScratchPlugin.Press.Value);
            Assert.All(rub, p => Assert.InRange(Game.BumGap(you, p), handR - .01f, handR + .01f)); // on the surface, never inside
            Assert.True(Vector3.Distance(rub[0], rub[15]) < .005f, "one rub takes 1/Speed s");   // 4 rubs a second: 15 frames
            Assert.True(Vector3.Distance(rub[0], rub[7]) > .02f, "the hand moves within a rub");
            Assert.Equal(otherRest, otherHand.position);
            Assert.True(Vector3.Distance(firstPerson.position, hand.position) < .01f, "the first-person hand follows");

            Play(BlendOutFrames, false);
            // A full blend-out must return the hand exactly to rest, not just near it.
            Assert.Equal(handRest, hand.position);
        });
    }

    [Fact]
    public void Eyes_show_the_drawn_or_fixed_look_while_held()
    {
        // With WildChance at 0, only curated looks can be drawn.
        With(ScratchPlugin.WildChance, 0f, () =>
        {
            var (you, _) = World();
            Play(5, true);
            var shown = (you.eyes.left, you.eyes.right);
            Assert.Contains(ScratchFace.Curated, c => Fits(c, shown));
            Play(1, false);
            Assert.Equal((PlayerEyeMood.Circle, PlayerEyeMood.Circle), (you.eyes.left, you.eyes.right)); // the game's again
        });

        With(ScratchPlugin.FaceMode, EyeMode.Fixed, () =>
        {
            var (you, _) = World();
            // Thirty frames are enough to see both phases of the fixed wink.
            var seen = Enumerable.Range(0, 30).Select(_ => { Play(1, true); return (you.eyes.left, you.eyes.right); }).Distinct().ToArray();
            Assert.Equal(new[] { (PlayerEyeMood.Line, PlayerEyeMood.Squint), (PlayerEyeMood.Squint, PlayerEyeMood.Line) }, seen.OrderBy(e => e).ToArray()); // winking in turn
        });

        With(ScratchPlugin.FaceEyes, false, () =>
        {
            var (you, _) = World();
            Play(5, true);
            Assert.Equal((PlayerEyeMood.Circle, PlayerEyeMood.Circle), (you.eyes.left, you.eyes.right));
        });
    }

    static bool Fits(EyeCombo c, (PlayerEyeMood l, PlayerEyeMood r) shown)
    {
        // Look ids start at 1, while moods start at 0.
        PlayerEyeMood Mood(int look) => (PlayerEyeMood)(look - 1);
        // A rhythm combo swaps one eye, either side, to rhythmEye in turn, so all three pairings
        // count as a fit.
        return (Mood(c.l), Mood(c.r)) == shown || c.rhythm && ((Mood(c.rhythmEye), Mood(c.r)) == shown || (Mood(c.l), Mood(c.rhythmEye)) == shown);
    }

    [Fact]
    public void Holding_something_blocks_the_scratch_and_scratching_wakes_unless_WakeUp_is_off()
    {
        var (you, _) = World();
        Vector3 rest = you.arms.rightHand.position;
        you.hands.isHoldingSomething = true;
        Play(BlendInFrames, true);
        Assert.Equal(rest, you.arms.rightHand.position);
        // No scratch started, so the sleeper was never woken.
        Assert.True(you.sleeper.localIsSleeping);

        With(ScratchPlugin.WakeUp, false, () =>
        {
            you.hands.isHoldingSomething = false;
            Play(BlendInFrames, true);
            Assert.NotEqual(rest, you.arms.rightHand.position);
            Assert.True(you.sleeper.localIsSleeping);
        });
        // WakeUp is back to its default here, so one held frame wakes the sleeper.
        Play(1, true);
        Assert.False(you.sleeper.localIsSleeping);
    }

    [Fact]
    public void Looking_at_another_player_scratches_their_bum_and_they_react()
    {
        var (you, other) = World();
        you.cameraTransform.forward = Vector3.forward;
        Play(1, true);
        // Both faces change on the very first held frame, before the hand has blended in.
        Assert.Equal((PlayerEyeMood.Line, PlayerEyeMood.Line), (you.eyes.left, you.eyes.right));
        Assert.Equal((PlayerEyeMood.SmallCircle, PlayerEyeMood.SmallCircle), (other.eyes.left, other.eyes.right));
        Play(BlendInFrames, true);
        Assert.InRange(Game.BumGap(other, you.arms.rightHand.position), 0f, .05f);
        Assert.True(Vector3.Distance(you.arms.rightHand.position, you.arms.rightArmLimbSpline.startTransform.position) <= ScratchPlugin.Reach.Value);

        // At 60 frames a second this is half a second.
        Play(30, true); // past StartleSeconds
        // The reaction is seeded from both netIds and the scratcher's nonce, so every machine
        // draws the same one.
        EyeCombo reaction = ScratchFace.Reaction(ScratchFace.Seed(7, 12, State(you).nonce));
        Assert.Equal(reaction.name, State(other).reaction.name);
        Assert.Contains((PlayerEyeMood)(reaction.l - 1), new[] { other.eyes.left, other.eyes.right });
        // The reaction sound plays once per scratch, not once per frame.
        Assert.Equal(1, other.playerAudio.snatchReactionSound.plays);

        With(ScratchPlugin.ScratchOthers, false, () =>
        {
            // Letting go first makes the next press choose its target again.
            Play(BlendOutFrames, false);
            Play(BlendInFrames, true);
            Assert.InRange(Game.BumGap(you, you.arms.rightHand.position), 0f, .05f);
        });
    }

    [Fact]
    public void Aim_and_range_pick_the_target()
    {
        var (you, other) = World();
        PlayerState me = State(you);
        you.cameraTransform.forward = new Vector3(1f, 0f, 1f); // 45 degrees off them
        Play(2, true);
        Assert.Null(me.victim);

        // This is about 14 degrees off.
        you.cameraTransform.forward = new Vector3(.25f, 0f, 1f); // within AimAngle of their head
        Play(1, true);
        Assert.Same(State(other), me.victim);
        you.cameraTransform.forward = new Vector3(1f, 0f, 1f);  // once theirs, a wider cone keeps them
        Play(1, true);
        Assert.Same(State(other), me.victim);

        Play(BlendOutFrames, false);
        // Every transform moves, so the head, bum and body stay together, now 1.3 ahead.
        foreach (Transform t in other.GetComponentsInChildren<Transform>(true)) t.position += Vector3.forward * .6f;
        you.cameraTransform.forward = Vector3.forward; // in aim, beyond Range
        Play(2, true);
        Assert.Null(me.victim);
    }

    [Fact]
    public void Debug_marker_shows_the_targets_and_debug_log_tells_the_scratch()
    {
        With(ScratchPlugin.DebugMarker, true, () => With(ScratchPlugin.DebugLog, true, () =>
        {
            var (you, _) = World();
            you.cameraTransform.forward = Vector3.forward;
            Play(2, true);
            GameObject marker = GameObject.Find("BWScratchMarkerHand");
            Assert.True(marker.activeSelf && GameObject.Find("BWScratchMarkerElbow").activeSelf);
            Play(BlendOutFrames, false);
            Assert.False(marker.activeSelf || GameObject.Find("BWScratchMarkerElbow").activeSelf);
            // This call produces the "snatch reaction played" log line.
            you.hands.ReactSnatched();
            string log = Log.ToString();
            foreach (string line in new[] { "START", "STOP", "local n1", "target: other (netId 12", "eyes you: game set", "eyes you: snatch reaction played", "tx id=0" })
                Assert.Contains(line, log);
        }));
    }
}
