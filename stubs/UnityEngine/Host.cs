// The stand-in's own frame driver (not a Unity API; the engine is not on this machine). Tests and the example
// drive the engine's loop through it:
//   Host.Frame(float deltaTime = 1/60f): frameCount += 1, deltaTime = the argument, time += it; then Start (once,
//     on components that are enabled and active and have not started), then every Update, then every LateUpdate
//     (components in creation order), then the deferred Object.Destroy calls (including ones those make).
//   Host.Reset(): destroys every live object at once (OnDisable/OnDestroy run), drops pending destroys, sets
//     deltaTime to 0 (time and frameCount run on, as in one run of the engine), the scenes back to the single active "main", reseeds Random with 0 and clears Exceptions.
//     Instance ids keep counting up, so none is reused.
//   Host.Asset(GameObject) makes a root GameObject a prefab (no scene).
//   Host.Exceptions: exceptions thrown by lifecycle methods (also logged), oldest first.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public static partial class Host
	{
		internal static readonly SortedDictionary<int, Object> s_objects = new SortedDictionary<int, Object>();
		internal static readonly List<Object> s_doomed = new List<Object>();
		public static readonly List<Exception> Exceptions = new List<Exception>();

		public static void Frame(float deltaTime = 1f / 60f)
		{
			Time.s_frame++;
			Time.s_delta = deltaTime;
			Time.s_time += deltaTime;
			Time.s_unscaled += deltaTime;
			foreach (Component c in Live())
				if (!c.m_destroyed && c.m_enabledCalled && !c.m_started) { c.m_started = true; Call(c, Hook.Start); }
			foreach (Component c in Live())
				if (!c.m_destroyed && c.m_enabledCalled && c.m_started) Call(c, Hook.Update);
			foreach (Component c in Live())
				if (!c.m_destroyed && c.m_enabledCalled && c.m_started) Call(c, Hook.LateUpdate);
			FlushDestroys();
		}

		public static void Reset()
		{
			s_doomed.Clear();
			foreach (Object o in new List<Object>(s_objects.Values))
				if (o is GameObject g && g.transform.m_parent == null) DestroyNow(g);
			foreach (Object o in new List<Object>(s_objects.Values)) DestroyNow(o);
			s_doomed.Clear();
			Time.s_delta = 0f; // the clock runs on, as in one run of the engine: time never goes back
			SceneManager.s_names.RemoveRange(2, SceneManager.s_names.Count - 2);
			SceneManager.s_active = new Scene { handle = 1 };
			Random.InitState(0);
			Exceptions.Clear();
		}

		// Takes a root GameObject out of every scene: it becomes a prefab asset (see Objects.cs).
		public static GameObject Asset(GameObject root)
		{
			if (root.transform.m_parent != null) throw new ArgumentException("Host.Asset needs a root GameObject");
			root.m_scene = default;
			Sync(root);
			return root;
		}

		static void FlushDestroys()
		{
			while (s_doomed.Count > 0)
			{
				Object[] batch = s_doomed.ToArray();
				s_doomed.Clear();
				foreach (Object o in batch) DestroyNow(o);
			}
		}

		static List<Component> Live()
		{
			var l = new List<Component>();
			foreach (Object o in s_objects.Values) if (o is Component c && c.m_go != null && !(c is Transform)) l.Add(c);
			return l;
		}

		internal static List<T> Find<T>(bool includeAssets, bool includeInactive)
		{
			var l = new List<T>();
			foreach (Object o in s_objects.Values)
			{
				if (o.m_destroyed || !(o is T t)) continue;
				GameObject g = o as GameObject ?? (o as Component)?.m_go;
				if (o is Component && g == null) continue;
				if (g != null && ((!includeAssets && !g.scene.IsValid()) || (!includeInactive && !g.activeInHierarchy))) continue;
				l.Add(t);
			}
			return l;
		}

		internal static void DestroyNow(Object o)
		{
			if (o == null) return;
			switch (o)
			{
				case Transform t:
					Debug.LogError("Destroying the transform component is not permitted; destroy its GameObject instead.");
					return;
				case GameObject g:
					g.m_dying = true;
					Sync(g);
					g.transform.m_parent?.m_children.Remove(g.transform);
					Bury(g);
					return;
				case Component c:
					c.m_dying = true;
					Sync(c);
					if (c.m_awoken) Call(c, Hook.OnDestroy);
					c.m_go?.m_components.Remove(c);
					Forget(c);
					return;
				default:
					Forget(o);
					return;
			}
		}

		static void Bury(GameObject g)
		{
			foreach (Component c in g.m_components.ToArray())
				if (!c.m_destroyed) { if (c.m_awoken) Call(c, Hook.OnDestroy); Forget(c); }
			foreach (Transform ch in g.transform.m_children.ToArray()) Bury(ch.gameObject);
			Forget(g);
		}

		static void Forget(Object o) { o.m_destroyed = true; s_objects.Remove(o.m_id); }

		// Brings each component's lifecycle state in line with its object: Awake on first being active in a scene,
		// then OnEnable/OnDisable as (active and enabled) changes.
		internal static void Sync(GameObject g)
		{
			foreach (Component c in g.m_components.ToArray()) Sync(c);
			foreach (Transform ch in g.transform.m_children.ToArray()) Sync(ch.gameObject);
		}

		internal static void Sync(Component c)
		{
			if (c.m_destroyed || c.m_go == null) return;
			bool live = !c.m_dying && c.m_go.activeInHierarchy;
			if (live && !c.m_awoken)
			{
				c.m_awoken = true;
				Call(c, Hook.Awake);
				live = !c.m_destroyed && !c.m_dying && c.m_go.activeInHierarchy;
			}
			bool want = live && (!(c is Behaviour b) || b.m_enabled);
			if (want == c.m_enabledCalled) return;
			c.m_enabledCalled = want;
			Call(c, want ? Hook.OnEnable : Hook.OnDisable);
		}

		enum Hook { Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy }
		static readonly Dictionary<Type, MethodInfo[]> s_hooks = new Dictionary<Type, MethodInfo[]>();

		static void Call(Component c, Hook h)
		{
			Type type = c.GetType();
			if (!s_hooks.TryGetValue(type, out MethodInfo[] hooks))
			{
				hooks = new MethodInfo[7];
				for (int i = 0; i < 7; i++)
					for (Type t = type; t != null && t != typeof(Component) && hooks[i] == null; t = t.BaseType)
						hooks[i] = t.GetMethod(((Hook)i).ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				s_hooks[type] = hooks;
			}
			MethodInfo m = hooks[(int)h];
			if (m == null) return;
			try { m.Invoke(c, null); }
			catch (TargetInvocationException e)
			{
				Exceptions.Add(e.InnerException);
				Debug.LogException(e.InnerException);
			}
		}
	}
}
