using System.Collections.Generic;
using UnityEngine;

namespace LethalFazbear;

/// <summary>Keeps the sun lights off over the pizzeria and hides the space planet renderers,
/// turning those back on when it goes away.</summary>
internal class NightKeeper : MonoBehaviour {
    private readonly List<Renderer> hidden = new();
    /// <summary>
    /// Runs in LateUpdate, after the game's own updates for the frame, so the game turning the sun
    /// lights back on never shows.
    /// </summary>
    private void LateUpdate() {
        var tod = TimeOfDay.Instance;
        if (tod == null) return;
        if (tod.sunDirect != null)   tod.sunDirect.enabled = false;
        if (tod.sunIndirect != null) tod.sunIndirect.enabled = false;

        // The planet search runs only every 30th frame. Only renderers this object turned off are
        // turned back on later.
        if (Time.frameCount % 30 != 0) return;
        var planets = GameObject.Find("Environment/SpaceProps/Planets");
        if (planets == null) return;
        foreach (var r in planets.GetComponentsInChildren<Renderer>()) {
            if (r.enabled) { r.enabled = false; hidden.Add(r); }
        }
    }
    private void OnDestroy() {
        foreach (var r in hidden) if (r != null) r.enabled = true;
        hidden.Clear();
    }
}
