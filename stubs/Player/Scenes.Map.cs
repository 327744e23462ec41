// Stand-in for the TorbeDorMap scene's content: the orthographic map camera and the API readiness check.
using UnityEngine;

namespace TorbeDor.Player
{
    internal static partial class Scenes
    {
        static partial void MapParts()
        {
            var map = MainCamera(new Vector3(0, 30, -30));
            map.transform.rotation = Quaternion.Euler(45, 0, 0);
            (map.orthographic, map.orthographicSize) = (true, 24);
            map.gameObject.AddComponent<PrototypeCamera>();
            var api = Set(Root("API").AddComponent<ApiConnection>(), ("checkOnStart", true));
            if (Api != null) Set(api, ("baseUrl", Api));
        }
    }
}
