using System;
using System.Linq;
using Xunit;

namespace BWScratch.Tests;

public class RuleTests
{
    [Fact]
    public void Pose_ids_carry_every_field_within_one_quantisation_step()
    {
        var p = new Pose { handAngle = 45f, handElev = -20f, press = .5f, elbowAngle = 100f, elbowElev = 10f, elbowRadius = 1.7f, amp = .1f, hz = 6f, dir = 60f };
        p.SetEyes(new EyeCombo("wild", EyeLook.Dead, EyeLook.Spiral, EyeLook.Ring, 3));
        var q = new Pose();
        // Every pose field and eye id goes through the same quantise and dequantise trip it takes
        // on the wire.
        foreach (int id in Enumerable.Range(1, 9).Concat(p.EyeIds)) q.Set(id, Pose.Dequantise(id, Pose.Quantise(id, p.Get(id))));

        for (int id = 1; id <= 9; id++)
        {
            // Half the gap between codes 0 and 1 is the largest rounding error allowed for a
            // field.
            float halfStep = (Pose.Dequantise(id, 1) - Pose.Dequantise(id, 0)) / 2f;
            Assert.InRange(q.Get(id) - p.Get(id), -halfStep, halfStep);
        }
        Assert.Equal((Pose.LookCustom, p.eyeL, p.eyeR, true, p.rhythmEye, 3), (q.look, q.eyeL, q.eyeR, q.rhythm, q.rhythmEye, q.rhythmEvery));
        // Values far outside a field's range clamp to the end codes, 0 and 31.
        Assert.Equal((0, 31), (Pose.Quantise(1, -500f), Pose.Quantise(1, 500f)));
    }

    [Fact]
    public void A_look_id_names_a_curated_look_and_anything_else_clears_the_eyes()
    {
        var p = new Pose();
        // Look ids count from 1, so id 2 names Curated[1]. Curated.Length + 1 is then one past the
        // last look.
        p.Set(10, 2);
        Assert.Equal((ScratchFace.Curated[1].l, ScratchFace.Curated[1].r), (p.eyeL, p.eyeR));
        p.Set(10, ScratchFace.Curated.Length + 1);
        Assert.False(p.HasEyes);
    }

    [Fact]
    public void Wire_frames_round_trip_and_fail_without_their_magic_or_check()
    {
        for (int id = 0; id < 16; id++)
            for (int val = 0; val < 32; val++)
            {
                int frame = Wire.Pack(id, val);
                Assert.True(Wire.Unpack(frame, out int i, out int v) && (i, v) == (id, val));
                // Flipping bit 9 or bit 14 of a valid frame must make Unpack fail.
                Assert.False(Wire.Unpack(frame ^ 1 << 9, out _, out _));
                Assert.False(Wire.Unpack(frame ^ 1 << 14, out _, out _));
            }
    }

    [Fact]
    public void Encode_keeps_the_value_but_for_its_low_bits()
    {
        int frame = Wire.Pack(15, 31);
        foreach (float v in new[] { .37f, -12.5f, 3f, 1e7f })
        {
            float e = Wire.Encode(v, frame);
            Assert.Equal(frame, Wire.FrameOf(e));
            // The encoded value never grows in size and stays within 1/64 of the input. For
            // example, -12.5 can move by less than about 0.2.
            Assert.True(Math.Abs(e) <= Math.Abs(v) && Math.Abs(v - e) < Math.Abs(v) / 64f);
        }
        // Zero and a subnormal still carry the frame and stay near zero.
        foreach (float tiny in new[] { 0f, 1e-40f })
            Assert.True(Wire.FrameOf(Wire.Encode(tiny, frame)) == frame && Math.Abs(Wire.Encode(tiny, frame)) < 1e-5f);
        // NaN passes through as NaN, and no frame is read from it.
        Assert.True(float.IsNaN(Wire.Encode(float.NaN, frame)) && Wire.FrameOf(float.NaN) == 0);
    }
}
