// Stand-in for packages and namespaces the game's scripts only name in `using` lines (TextMeshPro, DOTween, Spine, Cinemachine, uGUI, editor).
namespace TMPro { internal static class NamespaceMarker { } }
namespace DG.Tweening { internal static class NamespaceMarker { } }
namespace Spine.Unity { internal static class NamespaceMarker { } }
namespace Cinemachine { internal static class NamespaceMarker { } }
namespace UnityEngine.UI { internal static class NamespaceMarker { } }
namespace UnityEngine.Serialization { internal static class NamespaceMarker { } }
namespace UnityEngine.InputSystem.OnScreen { internal static class NamespaceMarker { } }
namespace UnityEditor { internal static class NamespaceMarker { } }
