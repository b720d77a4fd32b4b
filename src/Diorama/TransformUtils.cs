/*
 * Helpers to destroy an object or all children of a transform, and to test parenthood by walking
 * up the transform chain.
 */
using UnityEngine;

namespace Diorama
{
	public static class TransformUtils
	{	
		public static void DestroyAllChildren(Transform t)
		{
			for (int i = t.childCount - 1; i >= 0; i--)
				Destroy(t.GetChild(i));
		}

		public static void DestroyAllChildren(GameObject gameObject)
		{
			DestroyAllChildren(gameObject.transform);
		}

		public static bool IsAncestorOf(this GameObject child, GameObject ancestor)
		{
			var t1 = child.transform;
			var t2 = ancestor.transform;
			// The walk starts at child itself, so an object counts as its own ancestor, and it
			// ends past the root.
			for (; t1; t1 = t1.parent)
				if (t1 == t2)
					return true;
			return false;
		}

		public static void Destroy(Transform t)
		{
			Destroy(t.gameObject);
		}

		public static void Destroy(GameObject gameObject)
		{
			GameObject.Destroy(gameObject);
		}
	}
}
