using UnityEngine;

namespace ElmeLix;

// Refraction by the wind's gradient near the ground, in dB on top of distance loss. Wind is
// slower near the ground, so sound bends down travelling downwind and up travelling upwind.
internal static class WindPropagation
{
    const float Sound = 343f;   // m/s
    const float Measured = 10f; // the height the wind speed stands for, m

    /// <summary>
    /// speed in m/s along the source-to-ear line, positive downwind. The mean gradient speed/10
    /// bends rays on arcs of radius R = 343·10/|speed|; with source and ear both about the
    /// receiver height h up, the last upwind ray grazes the ground at r = 2·√(2Rh), where the
    /// shadow zone begins. Example: 6 m/s and h = 1.5 m put it at about 83 m.
    /// </summary>
    internal static float Correction(float speed, float distance, float exposure,
        float groundSoftness, float receiverHeight)
    {
        if (speed == 0f || exposure <= 0f || distance <= 0f) return 0f;
        float h = Mathf.Max(0.5f, receiverHeight);
        float x = distance / (2f * Mathf.Sqrt(2f * Sound * Measured / Mathf.Abs(speed) * h));
        float soft = Mathf.Clamp01(groundSoftness);
        // Downwind the bent rays miss less of the ground dip: up to 2 dB over hard ground, 6 dB
        // over soft. Upwind the shadow deepens past x = 1 to 20 dB over hard ground; soft ground
        // already costs the unrefracted sound its ground wave, so it loses only 12 dB more.
        float db = speed > 0f
            ? (2f + 4f * soft) * (1f - Mathf.Exp(-x))
            : -(20f - 8f * soft) * (1f - Mathf.Exp(-x * x));
        return db * Mathf.Min(1f, exposure);
    }
}
