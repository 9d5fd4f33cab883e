using HarmonyLib;
using System;
using UnityEngine;

namespace ElmeLix;

/// <summary>Diffraction loss and low-pass cutoff for sound bending past edges, obstacles and openings. The table for a bend around a single edge is filled once at load, over extra path lengths up to 50 m in 5 cm steps, so a lookup allocates nothing.</summary>
internal static class Diffraction
{
	const float Step = 0.05f;
	const float Max = 50f;
	const float Cap = 20f;
	const float Sound = 343f;
	static readonly float[] Gains, Cutoffs;

	static Diffraction()
	{
		// 1001 entries, 0 to 50 m inclusive; Round reads entry i+1, so the last index must cover
		// Max exactly.
		int n = (int)(Max / Step) + 1;
		Gains = new float[n];
		Cutoffs = new float[n];
		for (int i = 0; i < n; i++)
		{
			float delta = i * Step;
			float low = Loss(delta, 125f);
			// The loss is divided by Cap rather than 10 or 20; the 125 Hz band sets the overall
			// gain.
			Gains[i] = Mathf.Pow(10f, -low / Cap);
			// The cutoff follows how much more the high band loses than the low band; none when they match.
			float excess = Mathf.Pow(10f, (Loss(delta, 2000f) - low) / 10f) - 1f;
			// Example: a 3 dB higher loss at 2 kHz gives excess near 1, so a cutoff near 2000 Hz;
			// the result stays between 200 and 22000 Hz.
			Cutoffs[i] = excess <= 1e-4f ? 22000f : Mathf.Clamp(2000f / Mathf.Sqrt(excess), 200f, 22000f);
		}
	}

	/// <summary>dB of loss for a path that is delta metres longer than the straight line, at frequency f: 5 dB at grazing, rising with the extra path and capped at 20 dB.</summary>
	internal static float Loss(float delta, float f)
	{
		// At 125 Hz, 1 m of extra path gives w of about 0.73.
		float w = 2f * delta * f / Sound;
		if (w <= 1e-6f)
			return 5f;
		float caustic = Mathf.Sqrt(2f * Mathf.PI * w), tan = (float)Math.Tanh(caustic);
		// Log10 of caustic over tanh of it is never negative, so the loss starts at 5 dB and rises
		// until the 20 dB cap.
		return Mathf.Min(Diffraction.Cap, 5f + Diffraction.Cap * Mathf.Log10(caustic / tan));
	}

	/// <summary>Loss past an obstacle's bounds between the listener and the sound, summed over three paths: over its top and around both sides. Returns false when either end is inside the bounds or the two ends coincide.</summary>
	internal static bool RoundObstacle(Bounds b, Vector3 listener, Vector3 sound, out float gain, out float cutoff)
	{
		gain = 1f;
		cutoff = 22000f;
		if (b.Contains(listener) || b.Contains(sound))
			return false;
		Vector3 called = sound - listener;
		float squared = called.sqrMagnitude;
		if (squared < 1e-4f)
			return false;
		Vector3 onLine = listener + called * Mathf.Clamp01(Vector3.Dot(b.center - listener, called) / squared);
		// A vertical line between the ends has no horizontal cross direction, so world x is used
		// instead.
		Vector3 across = Vector3.Cross(Vector3.up, called);
		across = across.sqrMagnitude > 1e-6f ? across.normalized : Vector3.right;
		float reach = Mathf.Abs(b.extents.x * across.x) + Mathf.Abs(b.extents.z * across.z);
		float centre = Vector3.Dot(b.center - onLine, across), straight = Mathf.Sqrt(squared);
		float cut = 0f, total = 0f;
		for (int side = 0; side < 3; side++)
		{
			// Path 0 goes over the top at the obstacle's highest point; paths 1 and 2 pass its two
			// horizontal edges across the line.
			Vector3 over = side == 0 ? new Vector3(onLine.x, Mathf.Max(onLine.y, b.max.y), onLine.z) : onLine + across * (side == 1 ? centre + reach : centre - reach);
			float extra = Mathf.Max(0f, (over - listener).magnitude + (sound - over).magnitude - straight);
			// Powers from the three paths are added, so two clear sides can sum past 1; both sums
			// are limited to 1 below.
			cut += Mathf.Pow(10f, -Diffraction.Loss(extra, 125f) / 10f);
			total += Mathf.Pow(10f, -Diffraction.Loss(extra, 2000f) / 10f);
		}
		cut = Mathf.Min(1f, cut);
		total = Mathf.Min(1f, total);
		gain = Mathf.Sqrt(cut);
		// The floor on total avoids a division by zero when every path is fully attenuated.
		float excess = cut / Mathf.Max(1e-9f, total) - 1f;
		cutoff = excess <= 1e-4f ? 22000f : Mathf.Clamp(2000f / Mathf.Sqrt(excess), 200f, 22000f);
		return true;
	}

	/// <summary>What one round opening of the given radius delivers, measured over its rim on the side nearest to where the line from the listener to the sound crosses its plane.</summary>
	internal static void Opening(Vector3 listener, Vector3 middle, Vector3 facing, float radius, Vector3 sound, out float gain, out float cutoff)
	{
		Vector3 called = sound - listener;
		float along = Vector3.Dot(called, facing);
		float offset = Vector3.Dot(middle - listener, facing);
		// Where the line from the listener to the sound crosses the opening's plane, and how far from the middle that falls.
		Vector3 hit = along > 1e-4f ? listener + called * Mathf.Clamp01(offset / along) : sound;
		Vector3 off = Vector3.ProjectOnPlane(hit - middle, facing);
		float distance = off.magnitude;
		Vector3 side = distance > 1e-4f ? off / distance : Vector3.ProjectOnPlane(Vector3.up, facing);
		// When facing is near vertical, up projects to almost nothing, so another direction within
		// the plane is taken.
		if (side.sqrMagnitude < 0.25f)
			side = Vector3.Cross(facing, Vector3.right);
		side.Normalize();
		Vector3 diffractedFrom = middle + side * radius;
		float extra = Mathf.Max(0f, (diffractedFrom - listener).magnitude + (sound - diffractedFrom).magnitude - called.magnitude);
		bool lit = along > 1e-4f && offset < along && distance <= radius;
		// The straight line passes through the opening, so the lit-side loss applies.
		float low = lit ? Lit(extra, 125f) : Diffraction.Loss(extra, 125f);
		float raised = lit ? Lit(extra, 2000f) : Diffraction.Loss(extra, 2000f);
		gain = Mathf.Pow(10f, -low / Diffraction.Cap);
		float excess = Mathf.Pow(10f, (raised - low) / 10f) - 1f;
		cutoff = excess <= 1e-4f ? 22000f : Mathf.Clamp(2000f / Mathf.Sqrt(excess), 200f, 22000f);
	}

	/// <summary>dB of loss on the lit side of an edge: 5 dB at grazing, falling to none as the rim's extra path grows.</summary>
	static float Lit(float delta, float f)
	{
		float w = 2f * delta * f / Diffraction.Sound;
		// Past w of 0.2 the lit side is taken to carry no loss, which also keeps the tangent away
		// from its pole.
		if (w >= 0.2f)
			return 0f;
		if (w <= 1e-6f)
			return 5f;
		float caustic = Mathf.Sqrt(2f * Mathf.PI * w), tan = Mathf.Tan(caustic);
		return Mathf.Max(0f, 5f + Diffraction.Cap * Mathf.Log10(caustic / tan));
	}

	/// <summary>Gain and cutoff for sound bending around a single edge, read from the tables and interpolated between entries; the cutoff is interpolated on a log scale.</summary>
	internal static void Round(Vector3 listener, Vector3 edge, Vector3 sound, out float gain, out float cutoff)
	{
		// Extra path over the edge, clamped to the table range; e.g. 1.23 m gives t = 24.6, so
		// entries 24 and 25 are blended 60/40.
		float t = Mathf.Clamp((edge - listener).magnitude + (sound - edge).magnitude - (sound - listener).magnitude, 0f, Diffraction.Max) / Diffraction.Step;
		// Keeps i+1 in range when the extra path reaches the 50 m end of the table.
		int i = Mathf.Min((int)t, Diffraction.Gains.Length - 2);
		float f = t - i;
		gain = Mathf.Lerp(Diffraction.Gains[i], Diffraction.Gains[i + 1], f);
		// Cutoffs are at least 200 Hz, so the logarithms are always finite.
		cutoff = Mathf.Exp(Mathf.Lerp(Mathf.Log(Diffraction.Cutoffs[i]), Mathf.Log(Diffraction.Cutoffs[i + 1]), f));
	}
}

/// <summary>The listener's position and the transform it hangs from (itself when it has no parent).</summary>
internal static class Hearing
{
	internal static Vector3 At;
	internal static Transform Camera;

	internal static void Update(Transform listener)
	{
		At = listener.position;
		// The parent is kept as the camera transform when the listener hangs from one.
		Camera = listener.parent != null ? listener.parent : listener;
	}
}

/// <summary>While playing with a local player and the in-game menu showing, the audio manager is told it is not in a menu, so the game's sound keeps playing normally.</summary>
[HarmonyPatch(typeof(AudioMan), "UpdateSnapshots")]
internal static class Paused
{
	static void Prefix(ref bool inMenu)
	{
		// Startup-screen menus and states without a local player keep the game's menu behaviour.
		if (inMenu && Plugin.Enabled.Value && FejdStartup.instance == null && Player.m_localPlayer != null && Menu.IsVisible())
			inMenu = false;
	}
}
