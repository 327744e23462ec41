using System.IO.Compression;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.OnScreen;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace TorbeDor.Workshop
{
/// <summary>
/// Declares no members of its own.
/// </summary>
public sealed class WorkshopVaultSurface : MonoBehaviour
{
}
}
