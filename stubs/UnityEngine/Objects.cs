// Stand-in for UnityEngine's object model (the engine is not on this machine): Object, GameObject, Component,
// Behaviour, MonoBehaviour, Transform, scenes, Resources, Time, Debug, SystemInfo and the few animation types
// the plug-in names. Objects live as in the engine:
// - A destroyed Object compares equal to null (==, !=); (object)x == null still sees the reference.
// - Object.Destroy is deferred to the end of the current Host.Frame (after LateUpdate), as in Unity; an object
//   destroyed between frames stays alive until the end of the next Host.Frame.
// - Lifecycle methods (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are found by reflection on
//   any component type (any visibility, most-derived wins): Awake then OnEnable run when the component's
//   GameObject becomes active in a scene (AddComponent, SetActive, SetParent, Instantiate); Start runs once, in the
//   next Host.Frame, before the component's first Update. Exceptions they throw are logged and kept in
//   Host.Exceptions, not thrown to the caller.
// - A GameObject belongs to the active scene (SceneManager) unless moved; a prefab (Host.Asset) belongs to none:
//   its scene is invalid, it is never active in the hierarchy, its components get no lifecycle calls, and only
//   Resources.FindObjectsOfTypeAll sees it (component searches on it still work). Instantiate clones it into the
//   active scene, copying what Unity's serializer copies (see Object.Fields).
// - Transform keeps local position/rotation/scale; world values go through the parents. lossyScale is the product of
//   the local scales (exact without rotated non-uniform scale).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public enum HideFlags { HideAndDontSave = 61 }
	public enum FindObjectsInactive { Exclude, Include }
	public enum FindObjectsSortMode { None }

	public class Object
	{
		static int s_nextId;
		internal int m_id;
		internal bool m_destroyed, m_dying;
		string m_name = "";
		public Object() => Register();
		internal void Register() { m_id = ++s_nextId; m_destroyed = false; Host.s_objects[m_id] = this; }
		public virtual string name { get => m_name; set => m_name = value ?? ""; }
		public HideFlags hideFlags { get; set; }
		public int GetInstanceID() => m_id;
		static bool Dead(Object o) => (object)o == null || o.m_destroyed;
		public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object o) => ReferenceEquals(this, o) || (o == null && m_destroyed);
		public override int GetHashCode() => m_id;
		public override string ToString() => m_destroyed ? "null" : name + " (" + GetType().FullName + ")";

		public static void Destroy(Object obj) { if (!Dead(obj)) Host.s_doomed.Add(obj); }
		// Moves the object's root to the DontDestroyOnLoad scene.
		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject ?? (target as Component)?.gameObject;
			if (go != null) go.transform.root.gameObject.m_scene = SceneManager.s_dontDestroy;
		}

		public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, null);
		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, worldPositionStays, null);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, false, (position, rotation));
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, false, (position, rotation));

		// Copies the whole hierarchy: names, layers, tags, active flags, local poses, enabled flags, and each
		// component's serialized fields (see Fields). The copy is then placed and activated, so its Awake/OnEnable
		// run before Instantiate returns. A non-GameObject, non-component Object is copied field by field.
		static T Clone<T>(T original, Transform parent, bool stays, (Vector3, Quaternion)? pose) where T : Object
		{
			if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject src = original as GameObject ?? (original as Component)?.gameObject;
			if (src == null)
			{
				var copy = (Object)original.MemberwiseClone();
				copy.Register();
				copy.name = original.name + "(Clone)";
				return (T)copy;
			}
			var map = new Dictionary<Object, Object>();
			GameObject root = CopyTree(src, map);
			root.name = src.name + "(Clone)";
			foreach (var kv in map)
				if (kv.Key is Component c && !(c is Transform)) CopyFields(c, kv.Value, map, 0);
			Transform t = root.transform;
			root.m_scene = SceneManager.s_active;
			if (parent != null) t.Reparent(parent, stays);
			if (pose is (Vector3 p, Quaternion q)) { t.position = p; t.rotation = q; }
			Host.Sync(root);
			return (T)map[original];
		}

		static GameObject CopyTree(GameObject s, Dictionary<Object, Object> map)
		{
			var g = new GameObject(s.name, false) { m_activeSelf = s.m_activeSelf, layer = s.layer, tag = s.tag, hideFlags = s.hideFlags };
			map[s] = g;
			Transform st = s.transform, gt = g.transform;
			gt.m_pos = st.m_pos; gt.m_rot = st.m_rot; gt.m_scale = st.m_scale;
			map[st] = gt;
			for (int i = 1; i < s.m_components.Count; i++)
			{
				Component c = s.m_components[i];
				if (Dead(c)) continue;
				var n = (Component)Activator.CreateInstance(c.GetType(), true);
				n.m_go = g;
				if (c is Behaviour b) ((Behaviour)n).m_enabled = b.m_enabled;
				g.m_components.Add(n);
				map[c] = n;
			}
			foreach (Transform ch in st.m_children)
			{
				if (Dead(ch)) continue;
				GameObject cg = CopyTree(ch.gameObject, map);
				cg.transform.m_parent = gt;
				gt.m_children.Add(cg.transform);
			}
			return g;
		}

		// What Instantiate copies, as Unity's serializer does: on script types, the public fields of serializable
		// types that are neither readonly nor [NonSerialized] (private and internal fields keep their initial
		// values); on the engine's own component types (this assembly), every field not marked [NonSerialized].
		static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
		static FieldInfo[] Fields(Type type)
		{
			if (s_fields.TryGetValue(type, out FieldInfo[] fields)) return fields;
			var list = new List<FieldInfo>();
			for (Type t = type; t != null && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (!f.IsNotSerialized && (t.Assembly == typeof(Object).Assembly || (f.IsPublic && !f.IsInitOnly && Serializable(f.FieldType))))
						list.Add(f);
			return s_fields[type] = list.ToArray();
		}
		static bool Serializable(Type t)
		{
			if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
			if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]);
			return t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.Assembly == typeof(Object).Assembly
				|| (t.IsSerializable && !t.IsAbstract && !(t.Namespace ?? "").StartsWith("System"));
		}
		static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
		{
			foreach (FieldInfo f in Fields(from.GetType())) f.SetValue(to, Copy(f.GetValue(from), map, depth));
		}
		// Objects inside the copied hierarchy map to their copies; arrays, List<> and [Serializable] class
		// values are copied deeply (10 levels at most), anything else is shared.
		static object Copy(object v, Dictionary<Object, Object> map, int depth)
		{
			switch (v)
			{
				case null: return null;
				case Object o: return map.TryGetValue(o, out Object n) ? n : o;
				case Array a:
					var na = (Array)a.Clone();
					if (!a.GetType().GetElementType().IsValueType)
						for (int i = 0; i < na.Length; i++) na.SetValue(Copy(na.GetValue(i), map, depth), i);
					return na;
				case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
					var nl = (IList)Activator.CreateInstance(v.GetType(), l.Count);
					foreach (object e in l) nl.Add(Copy(e, map, depth));
					return nl;
			}
			Type t = v.GetType();
			if (t.IsValueType || t == typeof(string) || t.Assembly == typeof(Object).Assembly || !t.IsSerializable || depth >= 10) return v;
			object c = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
			t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
			CopyFields(v, c, map, depth + 1);
			return c;
		}

		// Live objects in valid scenes (prefabs excluded); components on inactive objects only with Include.
		public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
			=> Host.Find<T>(false, findObjectsInactive == FindObjectsInactive.Include).ToArray();
	}

	public class GameObject : Object
	{
		internal readonly List<Component> m_components = new List<Component>();
		internal bool m_activeSelf = true;
		internal Scene m_scene; // meaningful on roots; children take their root's
		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, true) { }
		internal GameObject(string name, bool inScene)
		{
			this.name = name;
			m_components.Add(new Transform { m_go = this });
			if (inScene) m_scene = SceneManager.s_active;
		}
		public Transform transform => (Transform)m_components[0];
		public int layer { get; set; }
		public string tag { get; set; } = "Untagged";
		public Scene scene => transform.root.gameObject.m_scene;
		public bool activeSelf => m_activeSelf;
		public bool activeInHierarchy => ActiveChain && scene.IsValid();
		// Active by the activeSelf flags alone; the component searches use it, so they work on prefabs too.
		internal bool ActiveChain => !m_destroyed && !m_dying && m_activeSelf && (transform.m_parent == null || transform.m_parent.gameObject.ActiveChain);
		public void SetActive(bool value)
		{
			if (m_destroyed || m_activeSelf == value) return;
			m_activeSelf = value;
			Host.Sync(this);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type type)
		{
			if (m_destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
			if (type == typeof(Transform) || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
				throw new ArgumentException("Cannot add a component of type " + type);
			var c = (Component)Activator.CreateInstance(type, true);
			c.m_go = this;
			m_components.Add(c);
			Host.Sync(c);
			return c;
		}

		public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
		public Component GetComponent(Type type)
		{
			foreach (Component c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
			return null;
		}
		public T[] GetComponents<T>() { var l = new List<T>(); Collect(l, false, true); return l.ToArray(); }
		internal void Collect<T>(List<T> l, bool children, bool includeInactive)
		{
			if (!includeInactive && !ActiveChain) return;
			foreach (Component c in m_components) if (!c.m_destroyed && c is T t) l.Add(t);
			if (children) foreach (Transform ch in transform.m_children.ToArray()) ch.gameObject.Collect(l, true, includeInactive);
		}
		public T GetComponentInChildren<T>(bool includeInactive = false) { var l = new List<T>(); Collect(l, true, includeInactive); return l.Count > 0 ? l[0] : default; }
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<T>(); Collect(l, true, includeInactive); return l.ToArray(); }
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(results, true, includeInactive); }
		public T GetComponentInParent<T>(bool includeInactive = false) { T[] a = GetComponentsInParent<T>(includeInactive); return a.Length > 0 ? a[0] : default; }
		public T[] GetComponentsInParent<T>(bool includeInactive = false)
		{
			var l = new List<T>();
			for (Transform t = transform; t != null; t = t.m_parent)
				if (includeInactive || t.gameObject.ActiveChain)
					foreach (Component c in t.gameObject.m_components) if (!c.m_destroyed && c is T x) l.Add(x);
			return l.ToArray();
		}
	}

	public class Component : Object
	{
		internal GameObject m_go;
		internal bool m_awoken, m_enabledCalled, m_started;
		public GameObject gameObject => m_go;
		public Transform transform => m_go?.transform;
		public override string name { get => m_go?.name; set { if (m_go != null) m_go.name = value; } }
		public T GetComponent<T>() => m_go.GetComponent<T>();
		public T[] GetComponents<T>() => m_go.GetComponents<T>();
		public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_go.GetComponentsInChildren(includeInactive, results);
		public T GetComponentInParent<T>(bool includeInactive = false) => m_go.GetComponentInParent<T>(includeInactive);
	}

	public class Behaviour : Component
	{
		internal bool m_enabled = true;
		public bool enabled
		{
			get => m_enabled;
			set { if (m_enabled == value) return; m_enabled = value; if (m_go != null) Host.Sync(this); }
		}
		// True between OnEnable and OnDisable: enabled on an active object in a scene.
		public bool isActiveAndEnabled => m_enabledCalled;
	}

	public class MonoBehaviour : Behaviour { }

	public class Transform : Component
	{
		internal Vector3 m_pos, m_scale = Vector3.one;
		internal Quaternion m_rot = Quaternion.identity;
		internal Transform m_parent;
		internal readonly List<Transform> m_children = new List<Transform>();

		public Vector3 localPosition { get => m_pos; set => m_pos = value; }
		public Quaternion localRotation { get => m_rot; set => m_rot = value.normalized; }
		public Vector3 localScale { get => m_scale; set => m_scale = value; }
		public Vector3 position
		{
			get => m_parent == null ? m_pos : m_parent.TransformPoint(m_pos);
			set => m_pos = m_parent == null ? value : m_parent.InverseTransformPoint(value);
		}
		public Quaternion rotation
		{
			get => m_parent == null ? m_rot : (m_parent.rotation * m_rot).normalized;
			set => m_rot = (m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value).normalized;
		}
		public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
		public Vector3 lossyScale => m_parent == null ? m_scale : Vector3.Scale(m_parent.lossyScale, m_scale);
		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 right => rotation * Vector3.right;
		public Matrix4x4 localToWorldMatrix
		{
			get { Matrix4x4 m = Matrix4x4.TRS(m_pos, m_rot, m_scale); return m_parent == null ? m : m_parent.localToWorldMatrix * m; }
		}
		public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
		public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
		public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
		public Vector3 TransformDirection(Vector3 d) => rotation * d;
		public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
		public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);

		public Transform parent { get => m_parent; set => SetParent(value, true); }
		public void SetParent(Transform p, bool worldPositionStays)
		{
			if (m_destroyed || p == m_parent) return;
			for (Transform a = p; a != null; a = a.m_parent)
				if (a == this) { Debug.LogError("SetParent: the new parent is a child of " + name); return; }
			Reparent(p, worldPositionStays);
			Host.Sync(gameObject);
		}
		internal void Reparent(Transform p, bool stays)
		{
			Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
			m_go.m_scene = m_go.scene;
			m_parent?.m_children.Remove(this);
			m_parent = p;
			p?.m_children.Add(this);
			if (!stays) return;
			position = wp; rotation = wr;
			if (p != null) { Vector3 s = p.lossyScale; ws = new Vector3(Div(ws.x, s.x), Div(ws.y, s.y), Div(ws.z, s.z)); }
			m_scale = ws;
		}
		static float Div(float a, float b) => b == 0f ? 0f : a / b;
		public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
		public int childCount => m_children.Count;
		public Transform GetChild(int i) => m_children[i];
		public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }
	}

	public static class Time
	{
		internal static float s_time, s_delta;
		internal static double s_unscaled;
		internal static int s_frame;
		public static float time => s_time;
		public static float deltaTime => s_delta;
		public static int frameCount => s_frame;
		public static double unscaledTimeAsDouble => s_unscaled;
	}

	public static class Debug
	{
		public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
		public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
	}

	public static class Resources
	{
		// Every live object of the type, in scenes or not (prefabs), active or not.
		public static T[] FindObjectsOfTypeAll<T>() where T : Object => Host.Find<T>(true, true).ToArray();
	}

	// There is no GPU: the plug-in's coverage measurement (OpenPanelArea) stays off, as it does on such machines.
	public static class SystemInfo
	{
		public static bool supportsAsyncGPUReadback => false;
	}

	// Only looked for (the plug-in skips emitters that have one); it simulates nothing.
	public class ParticleSystem : Component { }

	public enum HumanBodyBones { Head = 10 }

	// No avatar is ever given here, so never humanoid and no bones.
	public class Animator : Behaviour
	{
		public bool isHuman => false;
		public Transform GetBoneTransform(HumanBodyBones bone) => null;
	}

	public class AnimationEvent
	{
		public string stringParameter { get; set; } = "";
		public Object objectReferenceParameter { get; set; }
	}
}

namespace UnityEngine.Animations
{
	public class ParentConstraint : Behaviour { }
}

namespace UnityEngine.SceneManagement
{
	public struct Scene : IEquatable<Scene>
	{
		internal int handle; // 0: no scene (prefabs)
		public string name => handle > 0 ? SceneManager.s_names[handle - 1] : null;
		public bool IsValid() => handle > 0;
		public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
		public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
		public bool Equals(Scene o) => handle == o.handle;
		public override bool Equals(object o) => o is Scene s && Equals(s);
		public override int GetHashCode() => handle;
	}

	// One scene, "main", is active at start; DontDestroyOnLoad moves roots to "DontDestroyOnLoad".
	public static class SceneManager
	{
		internal static readonly List<string> s_names = new List<string> { "main", "DontDestroyOnLoad" };
		internal static Scene s_active = new Scene { handle = 1 }, s_dontDestroy = new Scene { handle = 2 };
		public static bool SetActiveScene(Scene scene) { if (!scene.IsValid()) return false; s_active = scene; return true; }
		public static Scene CreateScene(string sceneName) { s_names.Add(sceneName); return new Scene { handle = s_names.Count }; }
	}
}
