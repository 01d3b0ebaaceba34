/*
 * Probes one physics layer around a guessed point to size a doorway: a ray down finds the floor,
 * then from 1.2m above it paired rays along the axes' forward and right measure wall to wall, and
 * a ray up gives the headroom. The narrowest gap that passes every test is returned.
 */
using UnityEngine;

namespace LethalFazbear;

/// <summary>
/// Measures a doorway in walls on one layer near a guessed spot: finds the floor below it,
/// then the narrowest clear opening along the axes' forward or right direction, and its height.
/// </summary>
internal static class Doorways {
    public static Fit? Measure(Vector3 guess, Transform axes, int layer) {
        int mask = 1 << layer;
        if (!Physics.Raycast(guess + Vector3.up * 0.5f, Vector3.down,
                             out var pick, 5f, mask, QueryTriggerInteraction.Ignore))
            return null;
        var floor = pick.point;

        var head = floor + Vector3.up * 1.2f;
        Fit? best = null;
        foreach (var along in new[] { axes.forward, axes.right }) {
            // Centre first, then 0.35m and 0.7m to each side; the break below stops at the first
            // offset that passes on each axis.
            foreach (float lat in new[] { 0f, 0.35f, -0.35f, 0.7f, -0.7f }) {
                var s = head + along * lat;
                if (Physics.CheckSphere(s, 0.05f, mask, QueryTriggerInteraction.Ignore)) continue;
                if (!Physics.Raycast(s, along, out var p1, 2.8f, mask, QueryTriggerInteraction.Ignore)) continue;
                if (!Physics.Raycast(s, -along, out var p2, 2.8f, mask, QueryTriggerInteraction.Ignore)) continue;
                float width = p1.distance + p2.distance;
                if (width < 0.9f || width > 2.8f) continue;

                var through = Vector3.Cross(Vector3.up, along);
                // Halfway between the two hits: 0.6m ahead and 0.4m behind give a width of 1.0m
                // and a mid 0.1m ahead of s.
                var mid = s + along * ((p1.distance - p2.distance) * 0.5f);
                // Any wall within 0.8m across the gap rejects the point.
                if (Physics.Raycast(mid, through, 0.8f, mask, QueryTriggerInteraction.Ignore) ||
                    Physics.Raycast(mid, -through, 0.8f, mask, QueryTriggerInteraction.Ignore))
                    continue;
                // Headroom above the floor; 3.3m when there is no ceiling within 6m, capped at 5m.
                float height = Physics.Raycast(new Vector3(mid.x, floor.y + 0.2f, mid.z), Vector3.up, out var top,
                                               6f, mask, QueryTriggerInteraction.Ignore)
                    ? top.distance + 0.2f : 3.3f;
                if (best == null || width < best.Value.width)
                    best = new Fit { pos = new Vector3(mid.x, floor.y, mid.z), along = along, width = width,
                                     height = Mathf.Min(height, 5f) };
                break;
            }
        }
        return best;
    }

    public struct Fit {
        public Vector3 pos, along;  // hinge line, ray side forward
        public float width, height;
    }
}
