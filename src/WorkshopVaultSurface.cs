/*
 * Declares an empty MonoBehaviour with no fields or logic of its own.
 */
using UnityEngine;

namespace TorbeDor.Workshop
{
public sealed class WorkshopVaultSurface : MonoBehaviour
{
}
}
