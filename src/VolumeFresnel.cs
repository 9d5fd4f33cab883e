using UnityEngine;

namespace ElmeLix
{
    internal static class VolumeFresnel
    {
        // Bends the listener-source line around a wall edge. Returns false
        // when the line crosses the wall plane too far from the edge or a
        // path leg is too short to rate.
        internal static bool Transfer(Vector3 listener, Vector3 source, Vector3 wallAt,
            Vector3 wallNormal, Vector3 edge, Vector3 openDirection, float maxSpan,
            float wallGain, float wallCutoff, out float gain, out float cutoff,
            out float bent)
        {
            // These defaults mean the path is left unchanged.
            gain = 1f; cutoff = 22000f; bent = 0f;
            Vector3 delta = source - listener;
            float normalDelta = Vector3.Dot(delta, wallNormal);
            float normalDistance = Vector3.Dot(wallAt - listener, wallNormal);
            // A line parallel to the wall passes unaltered.
            if (Mathf.Abs(normalDelta) < 0.0001f) return true;
            float fraction = normalDistance / normalDelta;
            // Passes unaltered unless the wall plane lies strictly between listener and source.
            if (fraction <= 0f || fraction >= 1f) return true;
            Vector3 samplePlane = listener + delta * fraction;
            // Signed distance along the open direction from the edge.
            float distanceFromEdge = Vector3.Dot(samplePlane - edge, openDirection);
            if (Mathf.Abs(distanceFromEdge) > maxSpan) return false;
            FresnelEdge.PathDistances(delta.magnitude, fraction, out float toListener, out float toSource);
            if (toListener <= 0.001f || toSource <= 0.001f) return false;
            FresnelEdge.Transfer(distanceFromEdge, toListener, toSource, wallGain, wallCutoff,
                out gain, out cutoff, out bent);
            return true;
        }
    }
}
