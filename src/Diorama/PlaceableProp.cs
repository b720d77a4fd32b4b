/*
 * Holds a placed prop's renderer, light, icons and mesh references. Scale is read and written on
 * the renderer's transform, not on the prop's root.
 */
using UnityEngine;

namespace Diorama
{
	public class PlaceableProp : MonoBehaviour
	{
		public MeshRenderer _propRenderer;
		public MeshRenderer PropRenderer
		{
			get
			{
				if (!_propRenderer) { _propRenderer = GetComponentInChildren<MeshRenderer>(); }
				return _propRenderer;
			}
		}
		public Vector3 PropScale {
			get {
				return PropRenderer.transform.localScale;
			}
			set {
				PropRenderer.transform.localScale = value;
			}
		}
		public void SetPositionAndScale(Vector3 pos, Vector3 scale)
		{
			transform.position = pos;
			PropScale = scale;
		}
		public float AspectRatio {
			get {
				Vector3 s = PropScale;
				// Width over height of the renderer's scale, e.g. (2, 1, 1) gives 2.
				return s.x / s.y;
			}
		}
		public Light _light;

		public GameObject _lightIcon;
		public GameObject _lightIconDisabled;
		public GameObject _rgbdIcon;
		public RGBDMesh rgbdMesh;

		internal bool ignoreScaleChangeForTween;
		internal Prop prop;
	}
}
