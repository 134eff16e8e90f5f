using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static BWScratch.Tests.Host;

namespace BWScratch.Tests;

public class ScratchNetTests
{
    /// <summary>On your machine: the echo values the game syncs for you, frame by frame, while you hold the key and after.</summary>
    static List<float> Sent(PlayerCharacter you, int held, int after)
    {
        var sent = new List<float>();
        for (int f = 0; f < held + after; f++)
        {
            // The key is down only for the first held frames.
            Play(1, f < held);
            sent.Add(you.playerNetworking.echoAmount);
        }
        return sent;
    }

    /// <summary>On the other player's machine: the values reach your copy there, one a frame.</summary>
    static void Feed(PlayerCharacter you, IEnumerable<float> values)
    {
        foreach (float v in values)
        {
            // Setting the field directly imitates the synced value arriving from the network.
            you.playerNetworking.echoAmount = v;
            Game.Frame();
        }
    }

    [Fact]
    public void Sent_values_pose_the_scratcher_on_another_machine_as_on_theirs_until_the_stop()
    {
        var (you, other) = World();
        you.cameraTransform.forward = Vector3.forward;
        // About one second held, then 70 released frames to carry the stop.
        List<float> sent = Sent(you, 60, 0);
        Pose posed = State(you).pose;
        string reaction = State(other).reaction.name;
        sent.AddRange(Sent(you, 0, 70));

        (you, other) = World(youLocal: false);
        Vector3 rest = you.arms.rightHand.position;
        Feed(you, sent.GetRange(0, 60));
        PlayerState seen = State(you);
        Assert.True(seen.held && seen.targetOther);
        // Only quantised codes cross the wire, so codes are compared rather than floats.
        for (int id = 1; id <= Pose.ParamCount; id++) Assert.Equal(Pose.Quantise(id, posed.Get(id)), Pose.Quantise(id, seen.pose.Get(id)));
        Assert.Equal((PlayerEyeMood.Line, PlayerEyeMood.Line), (you.eyes.left, you.eyes.right));
        Assert.InRange(Game.BumGap(other, you.arms.rightHand.position), 0f, .05f);
        Assert.Equal(reaction, State(other).reaction.name);
        Assert.Equal(1, other.playerAudio.snatchReactionSound.plays);
        Assert.False(other.sleeper.localIsSleeping);

        Feed(you, sent.GetRange(60, 70));
        Assert.False(seen.held);
        Assert.Equal(rest, you.arms.rightHand.position);
    }

    [Fact]
    public void A_remote_scratch_ends_when_its_frames_stop_coming()
    {
        var (you, _) = World();
        List<float> sent = Sent(you, 30, 0);
        (you, _) = World(youLocal: false);
        Feed(you, sent);
        Assert.True(State(you).held);
        Feed(you, Enumerable.Repeat(sent[^1], 70)); // the last value, kept: no new frame for over a second
        Assert.False(State(you).held);
    }

    [Fact]
    public void A_player_whose_echo_has_random_low_bits_is_never_posed()
    {
        var (you, _) = World(youLocal: false);
        Vector3 rest = you.arms.rightHand.position;
        // A fixed seed keeps the 6000 draws the same on every run.
        var random = new System.Random(1);
        for (int f = 0; f < 6000; f++)
        {
            // The high half stays fixed and the low 16 bits are random; not one of these may pass
            // as a frame.
            Feed(you, new[] { BitConverter.Int32BitsToSingle(0x3F000000 | random.Next(65536)) });
            Assert.False(State(you).held);
        }
        Assert.Equal(rest, you.arms.rightHand.position);
    }

    [Fact]
    public void ShareWithOthers_off_leaves_the_echo_amount_untouched()
    {
        With(ScratchPlugin.ShareWithOthers, false, () =>
        {
            var (you, _) = World();
            Play(20, true);
            you.playerNetworking.CmdSetEchoAmount(.7f);
            // Comparing bits catches even a change confined to the low bits.
            Assert.Equal(BitConverter.SingleToInt32Bits(.7f), BitConverter.SingleToInt32Bits(you.playerNetworking.echoAmount));
        });
    }
}
