/*
 * When checkOnStart is ticked, a single readiness probe runs at scene start. The base URL must
 * parse as an absolute HTTPS URI. A GET to its health path follows, and the outcome is logged as
 * info or a warning.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace TorbeDor
{
    public sealed class ApiConnection : MonoBehaviour
    {
        internal const string ProductionUrl = "https://torbedor.example";

        [SerializeField] private string baseUrl = ProductionUrl;
        [SerializeField] private bool checkOnStart;

        private void Start()
        {
            if (checkOnStart) StartCoroutine(CheckReadiness());
        }

        private IEnumerator CheckReadiness()
        {
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var origin) ||
                origin.Scheme != Uri.UriSchemeHttps)
            {
                Debug.LogWarning("TorbeDor API adresi HTTPS olmalıdır.", this);
                yield break;
            }

            // A rooted relative path replaces any path on baseUrl, so a base ending in /api/ still
            // probes /health/ready at the host root.
            var readinessUrl = new Uri(origin, "/health/ready");
            using var request = UnityWebRequest.Get(readinessUrl);
            // The timeout is in seconds.
            request.timeout = 6;
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success)
            {
                Debug.Log($"TorbeDor API hazır ({readinessUrl}).", this);
            }
            else
            {
                Debug.LogWarning($"TorbeDor API hazır değil ({readinessUrl}): {request.error}", this);
            }
        }
    }
}
