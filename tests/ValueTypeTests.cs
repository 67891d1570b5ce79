/*
 * Checks the shared math helpers: floor division and flooring used for chunk keys, rotation from
 * one direction to another, and normal matrices with the sign of the 3×3 determinant.
 */
using MapDestruction.Util;
using UnityEngine;
using Xunit;

namespace MapDestruction.Tests;

public class ValueTypeTests
{
    [Fact]
    public void ChunkKeysRoundTowardMinusInfinity()
    {
        // Floor division rounds down, unlike C# integer division: -17/16 gives -2 rather than -1,
        // and -1/16 gives -1 rather than 0.
        Assert.Equal(new[] { -2, -1, -1, 0, 0, 1 }, new[] { -17, -16, -1, 0, 15, 16 }.Select(i => Int3.FloorDiv(i, 16)));
        Assert.Equal(new Int3(-1, 0, -3), Int3.Floor(new V3(-0.5f, 0.99f, -2.01f)));
    }

    [Fact]
    public void RotateFromToTurnsTheDirectionAndKeepsLength()
    {
        var from = new V3(0, 1, 0);
        // The target vectors need not be unit length; the result is compared with the normalised
        // target times 3, the length of the input.
        foreach (var to in new[] { new V3(1, 1, 0), new V3(0, 0, -2), new V3(0, -1, 0) })   // incl. the 180° case
        {
            var r = V3.RotateFromTo(from * 3f, from, to);
            Assert.True((r - to.Normalized * 3f).Mag < 1e-4f, $"{from} → {to}: {r}");
            var side = V3.RotateFromTo(new V3(1, 0, 0), from, to);          // a perpendicular stays perpendicular and unit
            Assert.True(MathF.Abs(V3.Dot(side, to.Normalized)) < 1e-4f && MathF.Abs(side.Mag - 1f) < 1e-4f);
        }
    }

    [Fact]
    public void NormalMatrixKeepsNormalsUpright_AndDet3SeesMirrors()
    {
        var m = Mat4.F(Matrix4x4.TRS(new Vector3(1, 2, 3), Quaternion.Euler(0, 30, 45), new Vector3(2, 0.5f, 1)));
        // Under the non-uniform scale (2, 0.5, 1), the normal matrix must keep n perpendicular to
        // both transformed edges of the face.
        V3 a = new(0, 0, 0), b = new(1, 0, 0), c = new(0, 1, 1), n = V3.Cross(b - a, c - a);   // a face and its normal
        var wn = m.NormalMatrix().Vector(n);
        Assert.True(MathF.Abs(V3.Dot(wn, m.Point(b) - m.Point(a))) < 1e-4f && MathF.Abs(V3.Dot(wn, m.Point(c) - m.Point(a))) < 1e-4f);
        Assert.True(m.Det3 > 0f);
        // A negative x scale mirrors space, so Det3 turns negative while the rotated and scaled
        // matrix above stays positive.
        Assert.True(Mat4.F(Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(-1, 1, 1))).Det3 < 0f);
    }
}
