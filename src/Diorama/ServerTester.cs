/*
 * A component with one private BackendS3 field and no methods.
 */
using UnityEngine;

namespace Diorama
{
	public class ServerTester : MonoBehaviour
	{
		BackendS3 backend;

	}
}
