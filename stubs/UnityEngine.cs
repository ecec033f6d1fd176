// Stand-in for the Unity engine: objects, components and a frame step that the host (the example or a test) drives.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		private string objectName;
		internal bool destroyed;

		public virtual string name { get => objectName; set => objectName = value; }

		public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

		public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
		{
			// The copy keeps the original's name, unlike Unity, which adds "(Clone)". Its
			// components are shallow member-wise copies, while Unity copies serialized fields
			// deeply.
			GameObject copy = new GameObject(original.name) { hideFlags = original.hideFlags };
			copy.transform.position = position;
			List<Component> components = original.components.Select(c => c.CopyTo(copy)).ToList();
			copy.components.AddRange(components);
			components.ForEach(c => Frame.Call(c, "Awake"));
			return copy;
		}

		/// <summary>Deferred to the end of the frame, as in Unity.</summary>
		public static void Destroy(Object obj) => Frame.destroys.Enqueue(obj);

		public static T[] FindObjectsOfType<T>() => GameObject.all.SelectMany(go => go.components.OfType<T>()).ToArray();

		internal virtual void DestroyNow() => destroyed = true;
	}

	public enum HideFlags { None, HideInHierarchy }

	public class GameObject : Object
	{
		internal static readonly List<GameObject> all = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();
		public HideFlags hideFlags;
		public Transform transform = new Transform();

		public GameObject(string name)
		{
			this.name = name;
			all.Add(this);
		}

		public T AddComponent<T>() where T : Component, new()
		{
			T component = new T { gameObject = this };
			components.Add(component);
			Frame.Call(component, "Awake");
			return component;
		}

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
		/// <summary>
		/// This stub searches only this object's own components, unlike Unity, which also searches
		/// parents (here) and children (the next line).
		/// </summary>
		public T GetComponentInParent<T>() => GetComponent<T>();
		public T GetComponentInChildren<T>() => GetComponent<T>();

		internal override void DestroyNow()
		{
			if (destroyed) return;
			base.DestroyNow();
			all.Remove(this);
			components.ToList().ForEach(c => c.DestroyNow());
		}
	}

	public class Component : Object
	{
		public GameObject gameObject;
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }

		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
		public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

		internal Component CopyTo(GameObject target)
		{
			Component copy = (Component)MemberwiseClone();
			copy.gameObject = target;
			return copy;
		}

		internal override void DestroyNow()
		{
			if (destroyed) return;
			base.DestroyNow();
			gameObject.components.Remove(this);
			Frame.Call(this, "OnDestroy");
		}
	}

	public class MonoBehaviour : Component
	{
		public void StartCoroutine(IEnumerator routine) => Frame.Resume(this, routine);
	}

	public class Transform
	{
		public Vector3 position;
		/// <summary>
		/// This stub has no parent transforms, so localPosition is the same as position, unlike
		/// Unity, where it is relative to the parent.
		/// </summary>
		public Vector3 localPosition { get => position; set => position = value; }
	}

	public record struct Vector3(float x, float y, float z)
	{
		public static Vector3 zero => default;
		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
	}

	/// <summary>Holds the Euler angles it was made from.</summary>
	public struct Quaternion
	{
		public Vector3 eulerAngles;
		public static Quaternion identity => default;
		public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
	}

	public static class Time
	{
		public static float fixedDeltaTime = 0.02f;
		public static double timeAsDouble;
	}

	public static class Debug
	{
		public static void Log(object message) => Console.WriteLine(message);
		public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
		public static void LogError(object message) => Console.WriteLine("[Error] " + message);
	}

	public static class Random
	{
		private static readonly System.Random random = new System.Random();

		public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);

		public static Vector3 insideUnitSphere
		{
			get
			{
				Vector3 v;
				do v = new Vector3(Range(-1, 1), Range(-1, 1), Range(-1, 1));
				while (v.x * v.x + v.y * v.y + v.z * v.z > 1);
				return v;
			}
		}
	}

	public enum ForceMode { VelocityChange }

	public class Rigidbody : Component
	{
		public Vector3 velocity;
		public void AddForce(Vector3 force, ForceMode mode) => velocity += force;
	}

	public class WaitForSeconds
	{
		public readonly float seconds;
		public WaitForSeconds(float seconds) => this.seconds = seconds;
	}

	public class Sprite : Object { }

	/// <summary>
	/// The host's frame step: advances the clock, runs FixedUpdate and Update, steps coroutines, runs
	/// calls queued for the main thread, then the deferred destroys.
	/// </summary>
	public static class Frame
	{
		internal static readonly Queue<Object> destroys = new Queue<Object>();
		internal static readonly ConcurrentQueue<Action> mainThread = new ConcurrentQueue<Action>();
		private static List<(MonoBehaviour owner, IEnumerator routine, double resumeAt)> routines = new();

		public static void Step(float seconds = 0.1f)
		{
			double from = Time.timeAsDouble;
			Time.timeAsDouble += seconds;
			for (long i = (long)(from / Time.fixedDeltaTime); i < (long)(Time.timeAsDouble / Time.fixedDeltaTime); i++)
			{
				CallAll("FixedUpdate");
			}

			CallAll("Update");
			var due = routines.Where(r => r.resumeAt <= Time.timeAsDouble).ToList();
			routines = routines.Except(due).ToList();
			due.ForEach(r => Resume(r.owner, r.routine));
			while (mainThread.TryDequeue(out Action action)) action();
			DestroyPending();
		}

		/// <summary>The host quits: every object is destroyed and pending calls are dropped, as when the game closes.</summary>
		public static void Reset()
		{
			GameObject.all.ForEach(Object.Destroy);
			routines.Clear();
			mainThread.Clear();
			DestroyPending();
		}

		private static void DestroyPending()
		{
			while (destroys.TryDequeue(out Object obj)) obj?.DestroyNow();
		}

		internal static void Resume(MonoBehaviour owner, IEnumerator routine)
		{
			if (owner && routine.MoveNext())
			{
				routines.Add((owner, routine, Time.timeAsDouble + (routine.Current is WaitForSeconds wait ? wait.seconds : 0)));
			}
		}

		internal static void Call(Component component, string method) => component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);

		private static void CallAll(string method)
		{
			foreach (Component component in GameObject.all.SelectMany(go => go.components).ToList())
			{
				if (component) Call(component, method);
			}
		}
	}
}

namespace UnityEngine.UI
{
	public class Text : MonoBehaviour
	{
		public string text;
	}

	public class Button : MonoBehaviour { }
}
