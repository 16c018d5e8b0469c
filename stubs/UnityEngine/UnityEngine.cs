// Stand-in for the Unity engine (UnityEngine.dll), which is not on these machines. It holds only the
// members that the plug-in, the game stand-in and the host call: plain maths, bodies whose velocity
// changes by ForceMode, rays against the axis-aligned bounds of the scene's colliders, and a clock
// that the host advances. No rendering and no collision solving.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Object
{
	public string name = "";
}

public class Component : Object
{
	public Transform transform { get; } = new();
}

public class MonoBehaviour : Component { }

public class Transform : Object
{
	public Vector3 position;
	public Vector3 forward = Vector3.forward;
}

public enum ForceMode { Impulse, VelocityChange }

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public class Rigidbody : Component
{
	public Vector3 position, linearVelocity, angularVelocity;
	public float mass = 1f;
	public bool isKinematic, useGravity = true;

	public void AddForce(Vector3 force, ForceMode mode)
	{
		if (isKinematic) return;
		// An impulse is spread over the mass; a velocity change ignores it.
		linearVelocity += mode == ForceMode.Impulse ? force / mass : force;
	}
}

public class Collider : Component
{
	public bool enabled = true, isTrigger;
	public int layer;
	public Rigidbody? attachedRigidbody;
	public Vector3 center, size = Vector3.one;

	// A new collider is part of the scene; one on a body moves with it.
	public Collider() => Physics.colliders.Add(this);

	public Bounds bounds =>
		new(attachedRigidbody != null ? attachedRigidbody.position + center : center, size);
}

public struct Bounds
{
	public Vector3 center, extents;

	public Bounds(Vector3 center, Vector3 size)
	{
		this.center = center;
		extents = size * 0.5f;
	}

	public Vector3 min => center - extents;
	public Vector3 max => center + extents;
}

public struct RaycastHit
{
	public Vector3 point, normal;
	public float distance;
	public Collider collider;
	public Rigidbody? rigidbody => collider.attachedRigidbody;
}

public static class Physics
{
	public static readonly List<Collider> colliders = new();

	/// <summary>
	/// Slab test of the ray against each enabled collider's bounds on the mask. As in the engine,
	/// a ray that starts inside a box does not hit it.
	/// </summary>
	public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance,
		int layerMask, QueryTriggerInteraction queryTriggerInteraction)
	{
		var ray = direction.normalized;
		var hits = new List<RaycastHit>();
		foreach (var collider in colliders)
		{
			if (!collider.enabled || (layerMask & 1 << collider.layer) == 0 ||
				collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
				continue;
			var box = collider.bounds;
			float near = 0f, far = maxDistance;
			var normal = Vector3.zero;
			for (var axis = 0; axis < 3 && near <= far; axis++)
			{
				if (Math.Abs(ray[axis]) < 1e-6f)
				{
					if (origin[axis] < box.min[axis] || origin[axis] > box.max[axis]) far = -1f;
					continue;
				}
				float a = (box.min[axis] - origin[axis]) / ray[axis],
					b = (box.max[axis] - origin[axis]) / ray[axis];
				if (Math.Min(a, b) > near)
				{
					near = Math.Min(a, b);
					normal = Vector3.zero;
					normal[axis] = -Math.Sign(ray[axis]);
				}
				far = Math.Min(far, Math.Max(a, b));
			}
			if (near > 0f && near <= far)
				hits.Add(new RaycastHit
				{
					point = origin + ray * near, normal = normal, distance = near, collider = collider,
				});
		}
		return hits.ToArray();
	}
}

public static class LayerMask
{
	private static readonly List<string> Layers = new() { "Default" };

	// A name not seen before takes the next free layer.
	public static int GetMask(params string[] layerNames)
	{
		var mask = 0;
		foreach (var name in layerNames)
		{
			if (!Layers.Contains(name)) Layers.Add(name);
			mask |= 1 << Layers.IndexOf(name);
		}
		return mask;
	}
}

public static class Time
{
	// The host advances these each frame.
	public static float time, deltaTime = 0.02f, fixedDeltaTime = 0.02f;
	public static int frameCount;
}

public static class Cursor
{
	public static bool visible;
}

public static class Mathf
{
	public const float Deg2Rad = (float)(Math.PI / 180d);
	public static float Max(float a, float b) => Math.Max(a, b);
	public static float Abs(float f) => Math.Abs(f);
	public static float Sqrt(float f) => (float)Math.Sqrt(f);
}

public struct Vector3
{
	public float x, y, z;

	public Vector3(float x, float y, float z)
	{
		this.x = x;
		this.y = y;
		this.z = z;
	}

	public static Vector3 zero => new(0f, 0f, 0f);
	public static Vector3 one => new(1f, 1f, 1f);
	public static Vector3 up => new(0f, 1f, 0f);
	public static Vector3 down => new(0f, -1f, 0f);
	public static Vector3 forward => new(0f, 0f, 1f);

	public float this[int index]
	{
		get => index == 0 ? x : index == 1 ? y : z;
		set
		{
			if (index == 0) x = value;
			else if (index == 1) y = value;
			else z = value;
		}
	}

	public float sqrMagnitude => x * x + y * y + z * z;
	public float magnitude => Mathf.Sqrt(sqrMagnitude);
	public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
	public void Normalize() => this = normalized;

	public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

	public static Vector3 Cross(Vector3 a, Vector3 b) =>
		new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

	public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) =>
		planeNormal.sqrMagnitude < 1e-12f ? vector
			: vector - planeNormal * (Dot(vector, planeNormal) / planeNormal.sqrMagnitude);

	/// <summary>Unsigned angle in degrees; 0 when either vector has no length.</summary>
	public static float Angle(Vector3 from, Vector3 to)
	{
		if (from.sqrMagnitude < 1e-10f || to.sqrMagnitude < 1e-10f) return 0f;
		var cos = Dot(from.normalized, to.normalized);
		return (float)(Math.Acos(Math.Max(-1f, Math.Min(1f, cos))) * 180d / Math.PI);
	}

	/// <summary>
	/// Turns `current` toward `target` by at most `maxRadiansDelta`, in the plane of the two, and
	/// moves its length toward the target's by at most `maxMagnitudeDelta`.
	/// </summary>
	public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta,
		float maxMagnitudeDelta)
	{
		float from = current.magnitude, to = target.magnitude;
		var length = from + Math.Max(-maxMagnitudeDelta, Math.Min(maxMagnitudeDelta, to - from));
		var angle = Angle(current, target) * Mathf.Deg2Rad;
		if (from < 1e-5f || to < 1e-5f || angle <= maxRadiansDelta) return target.normalized * length;
		var a = current.normalized;
		var side = ProjectOnPlane(target, a).normalized;
		// Opposite vectors leave no plane; any perpendicular will do.
		if (side.sqrMagnitude < 0.5f) side = Cross(a, Math.Abs(a.y) < 0.9f ? up : forward).normalized;
		return (a * (float)Math.Cos(maxRadiansDelta) + side * (float)Math.Sin(maxRadiansDelta)) * length;
	}

	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
	public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
	public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
	public static Vector3 operator *(float d, Vector3 a) => a * d;
	public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

	public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
}
