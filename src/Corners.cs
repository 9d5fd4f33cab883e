using UnityEngine;

namespace ElmeLix
{
	/// <summary>
	/// Points a sound blocked by something can go around on its way to the listener, with the bend and the length of a
	/// path through such a point.
	/// </summary>
	internal static class Corners
	{
		internal const int Count = 5;   // to either side, near and farther out, and one over the top

		/// <summary>
		/// Writes five points into the array: two to either side of the line from the listener to the sound, the near
		/// ones first, and one over the top. They are placed where the first ray struck and sized by the blocker's bounds
		/// when there is a blocker.
		/// </summary>
		internal static void Around(Vector3 listener, Vector3 sound, float firstHit, Collider blocker, Vector3[] into)
		{
			Vector3 axis = sound - listener;
			float length = axis.magnitude;
			// A sound that sits on the listener has no direction; forward stands in so nothing
			// divides by zero.
			Vector3 u = length > 0.01f ? axis / length : Vector3.forward;
			Vector3 side = Vector3.Cross(Vector3.up, u);
			// Looking straight up or down gives a cross product near zero, so world right becomes
			// the side axis.
			side = side.sqrMagnitude > 1e-4f ? side.normalized : Vector3.right;

			// where along the line the first ray struck, kept half a metre from either end
			Vector3 edge = listener + u * Mathf.Clamp(firstHit, 0.5f, Mathf.Max(0.5f, length - 0.5f));

			// default distances, or the blocker's extent to either side and above the edge plus a margin
			float l = 2.5f, r = 2.5f, top = 3f;
			if (blocker != null && blocker.enabled)
			{
				Bounds b = blocker.bounds;
				Vector3 ext = b.extents;
				// This is the half-width of the axis-aligned bounds projected on the side axis.
				float radius = Mathf.Abs(side.x) * ext.x + Mathf.Abs(side.y) * ext.y + Mathf.Abs(side.z) * ext.z;
				float center = Vector3.Dot(b.center - edge, side);
				// Each side reaches from the edge to the far face of the bounds plus 0.4 m,
				// between 1 and 5.5 m. For example, centre 1 m to the left with a radius of 2
				// gives 3.4 m left and 1.4 m right.
				l = Mathf.Clamp(center + radius + 0.4f, 1f, 5.5f);
				r = Mathf.Clamp(radius - center + 0.4f, 1f, 5.5f);
				top = Mathf.Clamp(b.max.y - edge.y + 0.4f, 1f, 5.5f);
			}

			into[0] = edge + side * l;
			into[1] = edge - side * r;
			// The outer points lie 1.5 m past the near ones and never more than 7 m out.
			into[2] = edge + side * Mathf.Min(7f, l + 1.5f);
			into[3] = edge - side * Mathf.Min(7f, r + 1.5f);
			into[4] = edge + Vector3.up * top;
		}

		/// <summary>
		/// How much a path through p turns away from going straight on: 0 for no turn, up to 0.6 for turning all the way back.
		/// </summary>
		internal static float Bend(Vector3 listener, Vector3 p, Vector3 sound)
			=> 0.3f * (1f - Vector3.Dot((p - listener).normalized, (sound - p).normalized));

		/// <summary>
		/// The direct distance over the length of the path through p, kept between 0.35 and 1.
		/// </summary>
		internal static float LengthGain(Vector3 listener, Vector3 p, Vector3 sound)
		{
			float direct = (sound - listener).magnitude;
			float path = (p - listener).magnitude + (sound - p).magnitude;
			// Example: direct 10 m, path 12.5 m gives 0.8. The floor of 0.35 stops long detours
			// from going near silent.
			return Mathf.Clamp(direct / Mathf.Max(0.01f, path), 0.35f, 1f);
		}
	}
}
