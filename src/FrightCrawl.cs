/*
 * Lets the local player crawl under low ceilings inside the interior by shortening their character
 * controller and capping the camera height while they stay crouched beneath an overhang. Each
 * LateUpdate probes for a low ceiling around the feet, decides whether to crawl, and then either
 * applies the short collider and camera cap or hands off to Stop. The camera's local position is
 * saved when crawling starts and written back every frame and on Stop, so the downward correction
 * never builds up.
 */
using UnityEngine;

namespace LethalFazbear
{
    [DefaultExecutionOrder(2000)]
    class FrightCrawl : MonoBehaviour
    {
        const float CrawlHeight = 1.0f;
        const float EyeHeight = 0.72f;
        const float LowCeiling = 1.6f;
        bool crawling, tipShown;
        Vector3 camBase;
        Transform cam;

        static GameNetcodeStuff.PlayerControllerB Me
            => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// Counts as low when an upward ray from 0.15 above the feet hits within LowCeiling on mask
        /// 256 and the hit is more than 0.8 above the feet; a hit at 1.2 is low, while one at 0.5
        /// is treated as a step.
        /// </summary>
        static bool Low(Vector3 feet)
        {
            int mask = 256;
            if (!Physics.Raycast(feet + Vector3.up * 0.15f, Vector3.up, out RaycastHit h, LowCeiling, mask, QueryTriggerInteraction.Ignore)) return false;
            return h.point.y - feet.y > 0.8f;
        }

        // Runs after the player controller has updated, so the standing height it writes back is overridden.
        void LateUpdate()
        {
            var me = Me;
            if (me == null || me.isPlayerDead || !me.isPlayerControlled) { Stop(me); return; }
            Vector3 p = me.transform.position;
            bool want = false;

            if (me.isInsideFactory && me.isCrouching)
            {
                Vector3 fwd = me.gameplayCamera.transform.forward; fwd.y = 0f;
                if (fwd.sqrMagnitude > 0.01f) fwd.Normalize();
                // own body, and a little ahead and behind, in case it ducked the instant it went under the edge
                want = Low(p) || Low(p + fwd * 0.7f) || Low(p - fwd * 0.4f);
                // The hint appears once per component, when an overhang lies 1.4 ahead but the
                // player is not yet under one.
                if (!want && !tipShown && Low(p + fwd * 1.4f))
                {
                    tipShown = true;
                    try { HUDManager.Instance.DisplayTip("Vents", "Keep crouching to crawl in.", false, false, "LC_Tip1"); }
                    catch { }
                }
            }
            else if (crawling && Low(p)) want = true;

            if (!want) { Stop(me); return; }

            if (!crawling)
            {
                crawling = true;
                cam = me.gameplayCamera.transform;
                camBase = cam.localPosition;
            }
            if (!me.isCrouching) me.Crouch(true);
            me.thisController.height = CrawlHeight;
            me.thisController.center = new Vector3(me.thisController.center.x, CrawlHeight * 0.5f, me.thisController.center.z);
            // Reset first, then only ever lower: with feet at 10 and the camera at 11.3, need is
            // 0.58 and the camera ends at 10.72.
            cam.localPosition = camBase;
            float need = cam.position.y - (p.y + EyeHeight);
            if (need > 0f) cam.position -= Vector3.up * need;   // end of that frame, so the render matches
        }

        void Stop(GameNetcodeStuff.PlayerControllerB me)
        {
            // Stop does nothing unless crawling, so calling it every frame from LateUpdate is
            // cheap and harmless.
            if (!crawling) return;
            crawling = false;
            if (cam != null) cam.localPosition = camBase;
        }

        void OnDestroy() { Stop(Me); }
    }
}
