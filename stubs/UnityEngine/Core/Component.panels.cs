// Stand-in for the Unity engine: a component's name is its game object's name.
namespace UnityEngine
{
	public partial class Component
	{
		public new string name
		{
			get { return gameObject ? gameObject.name : base.name; }
			set { gameObject.name = value; }
		}
	}
}
