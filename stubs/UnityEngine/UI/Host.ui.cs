// Stand-in for the Unity engine: what the UI part needs to know of the player loop.
namespace UnityEngine
{
	public static partial class Host
	{
		/// <summary>True while Build runs a scene builder (listeners added then are persistent, as if saved in the scene).</summary>
		internal static bool Building
		{
			get { return deferMessages > 0; }
		}
	}
}
