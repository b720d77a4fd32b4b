/*
 * An empty MonoBehaviour with no fields or behaviour of its own.
 */
using UnityEngine;

namespace Diorama
{
	public class BackendS3 : MonoBehaviour
	{
	}
}
