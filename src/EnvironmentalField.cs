/*
 * Surveys sound directions around the listener and condenses them into a gain and a cutoff
 * frequency. Measure weights each direction with AngularWeight. Open directions get full transfer,
 * and blocked ones get the transfer of the material Room reports at their boundary. The energy and
 * high-band energy totals are normalized by the total weight, and SpectralPaths.Decode turns them
 * into Gain and Cutoff. The state is static and shared; Ready is false until the first Measure and
 * becomes false again on Reset.
 */
using UnityEngine;

namespace ElmeLix;

// The domain Summary names for the field survey; Measure only ever surveys the exterior surface.
internal enum EmitterDomain { ExteriorSurface }

internal static class EnvironmentalField
{
    internal static bool Ready { get; private set; }
    internal static float Gain { get; private set; } = 1f;
    internal static float Cutoff { get; private set; } = 22000f;
    static float s_direct, s_boundary, s_high;
    static int s_openDirections, s_wallDirections, s_surveys;
    static EmitterDomain s_domain;

    internal static float AngularWeight(float directionY)
    {
        // Directions with y below -0.5 get weight zero and are left out of both the sum and the
        // survey.
        return directionY >= -0.5f ? 1f : 0f;
    }

    internal static void Transfer(Solids.Info material, out float gain, out float cutoff)
    {
        // A missing or ground material passes nothing.
        if (material == null) { gain = 0f; cutoff = 500f; return; }
        if (material.Ground) { gain = 0f; cutoff = 500f; return; }

        Occlusion.Block block = Occlusion.Block.Clear;
        if (material.Wall)
        {
            block.Walls = 1;
            block.Through = material.First;
            block.ThroughHigh = SpectralPaths.Response(material.Cut);
        }
        else block.Soft = material.Weight;

        Occlusion.Wall(in block, out gain, out cutoff);
    }

    /// <summary>
    /// Returns the share of reference received, clamped to 0..1; for example 6.5 of 8 gives 0.8125.
    /// A near-zero reference gives 0.
    /// </summary>
    internal static float Normalize(float received, float reference)
    {
        return reference > 1e-6f
            ? Mathf.Clamp01(Mathf.Max(0f, received) / reference)
            : 0f;
    }

    internal static void Measure(Vector3[] directions, RaycastHit[] picked, bool[] hit)
    {
        float low = 0f, high = 0f, sum = 0f, direct = 0f, boundary = 0f;
        int openHits = 0, solidHits = 0;
        // The total weight is the normalizing reference for every energy below.
        for (int i = 0; i < directions.Length; i++)
            sum += AngularWeight(directions[i].y);

        for (int i = 0; i < directions.Length; i++)
        {
            float weight = AngularWeight(directions[i].y);
            if (weight <= 0f) continue;

            bool open = Room.Out(i);
            float transfer, cutoff;
            if (open)
            {
                transfer = 1f; cutoff = 22000f; openHits++;
            }
            else
            {
                // An index outside picked yields a null material, and so a transfer of zero.
                int index = Room.AcousticBoundary(i);
                Transfer(index >= 0 && index < picked.Length
                        ? Solids.Of(in picked[index])
                        : null, out transfer, out cutoff);
                solidHits++;
            }

            // Energy uses the squared transfer. For example, 6 open and 2 walls at 0.5 with total
            // weight 8 give a low total of 6.5.
            float energy = weight * transfer * transfer;
            low += energy;
            high += weight * SpectralPaths.HighEnergy(transfer, cutoff);
            if (open) direct += energy; else boundary += energy;
        }

        float gain, fc;
        SpectralPaths.Decode(Normalize(low, sum), Normalize(high, sum), out gain, out fc);
        Gain = gain;
        Cutoff = fc;
        Ready = true;
        // The 0.001 floor keeps the ratios finite when no direction carries weight.
        s_direct = direct / Mathf.Max(0.001f, sum);
        s_boundary = boundary / Mathf.Max(0.001f, sum);
        s_high = Normalize(high, sum);
        s_openDirections = openHits;
        s_wallDirections = solidHits;
        s_surveys++;
        s_domain = EmitterDomain.ExteriorSurface;
    }

    internal static string Summary()
    {
        return "environment field " + s_domain + ": open rays " + s_openDirections +
            ", blocked rays " + s_wallDirections + ", direct energy " +
            s_direct.ToString("F2") + ", transmitted energy " +
            s_boundary.ToString("F2") + ", high " + s_high.ToString("F2") +
            ", response " + Gain.ToString("F2") + "/" + Cutoff.ToString("F0") +
            " Hz, field surveys " + s_surveys + ", EXTRA RAYS 0";
    }

    internal static void Reset()
    {
        Ready = false;
        Gain = 1f;
        Cutoff = 22000f;
        s_surveys = s_wallDirections = s_openDirections = 0;
        s_high = s_boundary = s_direct = 0f;
    }
}
