using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;

namespace LethalFazbear;

/// Our network events, sent as named messages. A client sends its events to the host; the host sends
/// its own events to all clients and relays a client's events to the other clients.
internal static class FazNet
{
    const string Channel = "LethalFazbear.Event";
    const byte Protocol = 1;
    private static NetworkManager Net => NetworkManager.Singleton;
    private static CustomMessagingManager registeredOn;
    private static bool warned;

    /// Registers the handlers (idempotent; again whenever a new CustomMessagingManager is listening).
    public static void EnsureRegistered()
    {
        // A new CustomMessagingManager (new session) needs the handlers registered again; the same
        // one is skipped.
        var cm = Net != null && Net.IsListening ? Net.CustomMessagingManager : null;
        if (cm == null || cm == registeredOn) return;
        cm.RegisterNamedMessageHandler(Channel, OnMessage);
        // The mode message carries only an int, so any client receiving it just stores it.
        cm.RegisterNamedMessageHandler(ModeChannel, (ulong sender, FastBufferReader r) => { r.ReadValueSafe(out int m); HostMapMode = m; });
        registeredOn = cm;
    }

    // ---- The host's map mode, sent to the connected clients when the host changes it. ----
    const string ModeChannel = "LethalFazbear.MapMode";
    /// What the host runs with: -1 = not received, otherwise the host's map mode.
    public static int HostMapMode = -1;

    public static void BroadcastMapMode(int mode)
    {
        HostMapMode = mode;
        EnsureRegistered();
        // Only the host sends this; clients keep their locally set value until a host message
        // arrives.
        if (registeredOn == null || !Net.IsServer) return;
        using (var w = new FastBufferWriter(8, Allocator.Temp))
        {
            w.WriteValueSafe(mode);
            targets.Clear();
            foreach (ulong id in Net.ConnectedClientsIds)
                if (id != Net.LocalClientId) targets.Add(id);
            if (targets.Count > 0) registeredOn.SendNamedMessage(ModeChannel, targets, w, NetworkDelivery.ReliableSequenced);
        }
    }

    /// Sends an event to everyone and applies it locally: a client sends it to the host; the host sends
    /// it to its clients. Without networking it is only applied locally.
    public static void Send(NetEvent e)
    {
        EnsureRegistered();
        if (registeredOn == null) { Apply(e); return; }
        using (var w = new FastBufferWriter(64, Allocator.Temp))
        {
            Write(w, e);
            // The host excludes itself; a client sends only to client 0, the host, which relays it
            // on.
            if (Net.IsServer) SendToClients(w, Net.LocalClientId);
            else registeredOn.SendNamedMessage(Channel, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
        }
        // The sender applies its own event locally, because the relay never sends it back to the
        // origin.
        Apply(e);
    }

    /// <summary>
    /// The field order here must match the reads in OnMessage; the protocol byte comes first.
    /// </summary>
    private static void Write(FastBufferWriter w, NetEvent e)
    {
        w.WriteValueSafe(Protocol);
        w.WriteValueSafe((byte)e.kind);
        w.WriteValueSafe(e.enemy);
        w.WriteValueSafe(e.player);
        w.WriteValueSafe(e.pos);
        w.WriteValueSafe(e.yaw);
        w.WriteValueSafe(e.sound);
    }

    private static void SendToClients(FastBufferWriter w, ulong exclude)
    {
        targets.Clear();
        foreach (ulong id in Net.ConnectedClientsIds)
            if (id != exclude && id != Net.LocalClientId) targets.Add(id);
        if (targets.Count > 0) registeredOn.SendNamedMessage(Channel, targets, w, NetworkDelivery.ReliableSequenced);
    }

    private static void OnMessage(ulong sender, FastBufferReader r)
    {
        try
        {
            r.ReadValueSafe(out byte v);
            if (v != Protocol)
            {
                // A mod version mismatch: say it once instead of corrupting every read after it.
                if (!warned) Plugin.Log.LogWarning("Got a LethalFazbear message from a different mod version. Everyone should use the same version.");
                // warned is set on every mismatch, but the warning is logged only the first time.
                warned = true;
                return;
            }
            var e = new NetEvent();
            r.ReadValueSafe(out byte kind);
            e.kind = (NetKind)kind;
            r.ReadValueSafe(out e.enemy);
            r.ReadValueSafe(out e.player);
            r.ReadValueSafe(out e.pos);
            r.ReadValueSafe(out e.yaw);
            r.ReadValueSafe(out e.sound);
            // Only the host relays, and it skips the origin, so every client sees each event
            // exactly once.
            if (Net.IsServer && sender != Net.LocalClientId)
            {
                // From a client: relay it to the other clients.
                using (var w = new FastBufferWriter(64, Allocator.Temp)) { Write(w, e); SendToClients(w, sender); }
            }
            Apply(e);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("Bad LethalFazbear message: " + ex.Message);
        }
    }

    private static void Apply(NetEvent e)
    {
        // Door and lift events apply without an enemy lookup; other events need the enemy's
        // NetworkObject to be spawned here.
        if (e.kind == NetKind.OfficeDoor)
        {
            OfficeDoor.Apply(e.player, e.sound);
            return;
        }
        if (e.kind == NetKind.Lift)
        {
            FrightLift.Apply(e.sound);
            return;
        }
        if (Net == null || Net.SpawnManager == null) return;
        if (!Net.SpawnManager.SpawnedObjects.TryGetValue(e.enemy, out NetworkObject obj) || obj == null) return;
        var ai = obj.GetComponent<AnimatronicAI>();
        if (ai != null) ai.OnNetEvent(e);
    }

    static readonly List<ulong> targets = new List<ulong>();
}
