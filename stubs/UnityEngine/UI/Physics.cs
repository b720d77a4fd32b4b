// Stand-in for the Unity engine: colliders, Rigidbody (a marker), RaycastHit and Physics queries with
// layer masks; OnMouseEnter/Over/Exit/Down/Drag/Up/UpAsButton from Camera.main's ray under the pointer;
// OnTriggerExit when a collider of an object with a Rigidbody leaves a trigger's bounds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
	public enum QueryTriggerInteraction
	{
		UseGlobal = 0,
		Ignore = 1,
		Collide = 2
	}

	public struct RaycastHit
	{
		public Vector3 point { get; set; }
		public Vector3 normal { get; set; }
		public float distance { get; set; }
		public Collider collider { get; internal set; }
	}

	/// <summary>Marks an object as moved by physics; nothing is simulated.</summary>
	public sealed class Rigidbody : Component
	{
	}

	/// <summary>A collider answers in its local space; the base class carries rays and points there and back.</summary>
	public abstract class Collider : Component
	{
		public bool enabled { get; set; } = true;
		public bool isTrigger { get; set; }

		internal abstract Bounds LocalBounds { get; }

		internal abstract Vector3 LocalClosest(Vector3 p);

		/// <summary>Where a local-space ray first enters the shape: t along the direction, the local normal.</summary>
		internal abstract bool LocalRaycast(Vector3 origin, Vector3 dir, out float t, out Vector3 normal);

		internal bool Live
		{
			get { return enabled && !destroyed && gameObject.activeInHierarchy; }
		}

		/// <summary>The world box around the collider.</summary>
		public Bounds bounds
		{
			get
			{
				var lb = LocalBounds;
				var m = transform.localToWorldMatrix;
				var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
				for (int i = 0; i < 8; i++)
					b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
				return b;
			}
		}

		/// <summary>The point of the collider nearest position; position itself when inside.</summary>
		public Vector3 ClosestPoint(Vector3 position)
		{
			return transform.TransformPoint(LocalClosest(transform.InverseTransformPoint(position)));
		}

		public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
		{
			hitInfo = default(RaycastHit);
			var o = transform.InverseTransformPoint(ray.origin);
			var d = transform.InverseTransformVector(ray.direction);
			if (!LocalRaycast(o, d, out var t, out var n) || t < 0f)
				return false;
			var point = transform.TransformPoint(o + d * t);
			float dist = Vector3.Distance(ray.origin, point);
			if (dist > maxDistance)
				return false;
			hitInfo = new RaycastHit { point = point, normal = transform.TransformDirection(n).normalized, distance = dist, collider = this };
			return true;
		}

		internal override string DumpInfo()
		{
			var b = bounds;
			return string.Format(CultureInfo.InvariantCulture, "bounds=({0:0.##},{1:0.##},{2:0.##}) size=({3:0.##},{4:0.##},{5:0.##}){6}{7}",
				b.center.x, b.center.y, b.center.z, b.size.x, b.size.y, b.size.z, isTrigger ? " trigger" : "", enabled ? "" : " (disabled)");
		}
	}

	public sealed class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;

		internal override Bounds LocalBounds
		{
			get { return new Bounds(center, size); }
		}

		internal override Vector3 LocalClosest(Vector3 p)
		{
			return LocalBounds.ClosestPoint(p);
		}

		internal override bool LocalRaycast(Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
		{
			var b = LocalBounds;
			float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
			normal = Vector3.zero;
			t = 0f;
			for (int i = 0; i < 3; i++)
			{
				float lo = b.min[i], hi = b.max[i];
				if (Mathf.Abs(dir[i]) < 1e-9f)
				{
					if (origin[i] < lo || origin[i] > hi)
						return false;
					continue;
				}
				float t1 = (lo - origin[i]) / dir[i], t2 = (hi - origin[i]) / dir[i];
				float sign = -1f;
				if (t1 > t2)
				{
					(t1, t2) = (t2, t1);
					sign = 1f;
				}
				if (t1 > tMin)
				{
					tMin = t1;
					normal = Vector3.zero;
					normal[i] = sign;
				}
				tMax = Mathf.Min(tMax, t2);
				if (tMin > tMax)
					return false;
			}
			if (tMax < 0f)
				return false;
			// A ray that starts inside the box hits at distance 0 here; Unity reports no hit for a
			// collider containing the ray's origin.
			t = Mathf.Max(tMin, 0f);
			return true;
		}
	}

	public class Physics
	{
		public const int IgnoreRaycastLayer = 1 << 2;
		public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
		public const int AllLayers = ~0;

		public static bool queriesHitTriggers { get; set; } = true;

		static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
		{
			bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
			foreach (var go in Host.SceneObjects())
			{
				if ((layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy)
					continue;
				foreach (var c in go.components)
					if (c is Collider col && col.Live && (triggers || !col.isTrigger))
						yield return col;
			}
		}

		/// <summary>Every hit along the ray, nearest first.</summary>
		public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
		{
			var hits = new List<RaycastHit>();
			foreach (var c in Candidates(layerMask, queryTriggerInteraction).ToList())
				if (c.Raycast(ray, out var hit, maxDistance))
					hits.Add(hit);
			// Unity gives RaycastAll hits in no set order; this stub sorts them.
			return hits.OrderBy(h => h.distance).ToArray();
		}

		public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
		{
			return Candidates(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
		}

		/// <summary>Fills results with the colliders touching the sphere, as many as fit; returns how many.</summary>
		public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
		{
			int n = 0;
			foreach (var c in OverlapSphere(position, radius, layerMask, queryTriggerInteraction))
			{
				if (n == results.Length)
					break;
				results[n++] = c;
			}
			return n;
		}

		static GameObject mouseOver, mousePressed;

		/// <summary>The OnMouse messages, once a frame before Update, for the collider under the pointer seen through Camera.main.</summary>
		internal static void SendMouseMessages()
		{
			// Unity tests every camera, not only Camera.main.
			var cam = Camera.main;
			GameObject over = null;
			if (cam != null && cam.pixelRect.Contains(Input.mousePosition))
			{
				var ray = cam.ScreenPointToRay(Input.mousePosition);
				var hit = RaycastAll(ray, cam.farClipPlane, cam.cullingMask & DefaultRaycastLayers).FirstOrDefault(h => h.distance >= 0f);
				over = hit.collider != null ? hit.collider.gameObject : null;
			}
			if (mouseOver != over)
			{
				if (mouseOver)
					SendMouse(mouseOver, "OnMouseExit");
				mouseOver = over;
				if (over)
					SendMouse(over, "OnMouseEnter");
			}
			if (over)
				SendMouse(over, "OnMouseOver");
			if (Input.GetMouseButtonDown(0) && over)
			{
				mousePressed = over;
				SendMouse(over, "OnMouseDown");
			}
			if (mousePressed && Input.GetMouseButton(0) && !Input.GetMouseButtonDown(0))
				SendMouse(mousePressed, "OnMouseDrag");
			if (Input.GetMouseButtonUp(0) && mousePressed)
			{
				var pressed = mousePressed;
				mousePressed = null;
				SendMouse(pressed, "OnMouseUp");
				if (pressed == over)
					SendMouse(pressed, "OnMouseUpAsButton");
			}
		}

		static HashSet<(Collider trigger, Collider other)> touching = new HashSet<(Collider, Collider)>();

		/// <summary>OnTriggerExit(other), once a frame before Update, to a trigger's object when a collider of an object with a Rigidbody stops touching its bounds.</summary>
		internal static void SendTriggerMessages()
		{
			var all = Candidates(AllLayers, QueryTriggerInteraction.Collide).ToList();
			var now = new HashSet<(Collider, Collider)>();
			foreach (var t in all.Where(c => c.isTrigger))
				foreach (var o in all.Where(c => c != t && c.GetComponentInParent<Rigidbody>() != null))
					if (Touch(t.bounds, o.bounds))
						now.Add((t, o));
			// Only OnTriggerExit, and only to the trigger's object; Unity also sends enter and
			// stay, and to the other object too.
			foreach (var (t, o) in touching)
				if (!now.Contains((t, o)) && t.Live && o.Live)
					foreach (var mb in t.GetComponents<MonoBehaviour>())
						Host.Send(mb, "OnTriggerExit", o);
			touching = now;
		}

		static bool Touch(Bounds a, Bounds b)
		{
			for (int i = 0; i < 3; i++)
				if (a.min[i] > b.max[i] || b.min[i] > a.max[i])
					return false;
			return true;
		}

		static void SendMouse(GameObject go, string message)
		{
			foreach (var mb in go.GetComponents<MonoBehaviour>())
				if (mb.isActiveAndEnabled)
					Host.Send(mb, message);
		}

		internal static void ResetMouse()
		{
			mouseOver = mousePressed = null;
		}
	}
}
