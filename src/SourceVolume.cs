/*
 * Turns a listener and a source into a sampling volume and hands out sample points in it. Project
 * builds a frame facing from listener to source and picks either a sphere or the emitter's
 * transformed box. Count decides how many samples to take from how large that volume looks from
 * the listener, and Point returns the index-th deterministic Halton point inside it.
 */
using UnityEngine;

namespace ElmeLix;

// A sound source as a volume rather than a point: a sphere of the configured radius,
// or the emitter's known box when one is available.
internal static class SourceVolume
{
    internal const int MaxSamples = 32;

    internal struct Projection
    {
        internal Vector3 Center, Right, Up, Forward;
        internal float X, Y, Depth, Radius;
        internal bool Box;
        internal Vector3 AxisX, AxisY, AxisZ;
    }

    private static float Halton(int index, int basis)
    {
        float h = 0f;
        // Radical inverse of index in the given base; for index 3 and base 2 it adds 0.5 and then
        // 0.25, giving 0.75.
        for (float f = 1f / basis; index > 0; index /= basis, f /= basis) h += f * (index % basis);
        return h;
    }

    internal static Projection Project(AcousticFilter f, Vector3 listener, Vector3 source)
    {
        var toward = source - listener;
        var right = Vector3.Cross(Vector3.up, toward);
        // When the source is straight above or below the listener, the cross product with world up
        // is zero, so world right is used to find the side axis instead.
        if (right.sqrMagnitude < 1e-8f) right = Vector3.Cross(Vector3.right, toward);
        right.Normalize();
        var up = Vector3.Cross(toward, right).normalized;
        toward.Normalize();

        float radius = f != null && f.LocalizedEvent
            ? 0f
            : Plugin.SourceSphereRadius != null ? Plugin.SourceSphereRadius.Value : 0f;
        Vector3 center = source, axisX = Vector3.zero, axisY = Vector3.zero, axisZ = Vector3.zero;
        bool box = false;
        if (f != null && !f.LocalizedEvent && f.AreaKnown && f.ShapeRoot != null && f.ShapeHalf.sqrMagnitude > 1e-4f)
        {
            var half = f.ShapeHalf;
            var t = f.ShapeRoot;
            axisX = t.TransformVector(new Vector3(half.x, 0f, 0f));
            axisY = t.TransformVector(new Vector3(0f, half.y, 0f));
            axisZ = t.TransformVector(new Vector3(0f, 0f, half.z));
            // TransformVector carries the shape root's rotation and scale, so this radius is the
            // world length of the box's half-diagonal.
            radius = Mathf.Sqrt(axisX.sqrMagnitude + axisY.sqrMagnitude + axisZ.sqrMagnitude);
            center = t.TransformPoint(f.ShapeCenter);
            box = true;
        }
        float r = Mathf.Max(0.01f, radius);
        return new Projection
        {
            Center = center, Right = right, Up = up, Forward = toward,
            Radius = r,
            X = r,
            Y = r,
            Depth = r,
            Box = box, AxisX = axisX, AxisY = axisY, AxisZ = axisZ
        };
    }

    internal static int Count(AcousticFilter f, Vector3 listener, Vector3 source, int maxSamples = 16)
    {
        if (maxSamples <= 0) return 0;
        var p = Project(f, listener, source);
        float distance = (p.Center - listener).magnitude;
        if (distance < 0.15f) return 0;
        // A sphere left at the 0.01 floor counts as a point source and gets no samples.
        if (!p.Box && p.Radius <= 0.010001f) return 0;
        // Angular size picks the sample count; a radius of 0.5 at a distance of 2 gives 0.25,
        // which falls in the 16-sample band before the maxSamples cap is applied.
        float angular = p.Radius / distance;
        int samples = angular > 0.35f ? MaxSamples : angular > 0.16f ? 16 : angular > 0.045f ? 8 : 4;
        return Mathf.Min(samples, Mathf.Min(MaxSamples, maxSamples));
    }

    internal static Vector3 Point(in Projection p, Vector3 source, int index, int count)
    {
        // Starts at 1 because Halton of index 0 is 0 in every base, which would put the first
        // point on a box corner or at the sphere centre.
        int i = index + 1;
        if (p.Box)
        {
            // points spread through the box along its three half-axes
            return p.Center + p.AxisX * (2f * Halton(i, 2) - 1f) +
                p.AxisY * (2f * Halton(i, 3) - 1f) +
                p.AxisZ * (2f * Halton(i, 5) - 1f);
        }
        // Points in the sphere: Halton(2) gives the azimuth, Halton(3) the height along
        // the forward axis and Halton(5), cube-root weighted, the distance from the centre.
        float azimuth = 2 * Mathf.PI * Halton(i, 2);
        float toward = 2 * Halton(i, 3) - 1;
        // The cube root spreads the points evenly through the volume rather than bunching them
        // near the centre.
        float d = p.Radius * Mathf.Pow(Halton(i, 5), 1f / 3f);
        float ring = d * Mathf.Sqrt(Mathf.Max(0f, 1 - toward * toward));
        return p.Center + p.Right * (ring * Mathf.Cos(azimuth)) +
            p.Up * (ring * Mathf.Sin(azimuth)) +
            p.Forward * (d * toward);
    }
}
