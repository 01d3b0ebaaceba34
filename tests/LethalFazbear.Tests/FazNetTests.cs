/*
 * Tests how FazNet carries events between host and clients over the stubbed messaging layer. The
 * host announces the map mode to each client, passes a client's event unchanged to every other
 * client while applying it itself, and sends its own events to all clients. It drops messages of
 * another protocol or too short, and with no network running applies events only locally. Payloads
 * are built by hand in the wire layout, so the exact bytes are compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LethalFazbear.Tests
{
    public class FazNetTests
    {
        /// <summary>
        /// Events and the map-mode announcement travel on separate named channels.
        /// </summary>
        const string Channel = "LethalFazbear.Event", ModeChannel = "LethalFazbear.MapMode";

        static List<(string name, ulong target, byte[] bytes)> Sent => CustomMessagingManager.StubSent;
        static CustomMessagingManager Messages => GameBoot.Network.CustomMessagingManager;

        // An event as another client of this mod version sends it: protocol 1, kind, enemy, player, position, yaw, sound.
        static byte[] Event(NetKind kind, ulong enemy, int player = 0, Vector3 pos = default, float yaw = 0f, byte sound = 0, byte protocol = 1)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                // The layout is a protocol byte, a kind byte, an 8-byte enemy id, a 4-byte player,
                // three position floats, a yaw float and a sound byte, 31 bytes in all; byte 1 is
                // the kind and the last byte the sound.
                w.Write(protocol); w.Write((byte)kind); w.Write(enemy); w.Write(player);
                w.Write(pos.x); w.Write(pos.y); w.Write(pos.z); w.Write(yaw); w.Write(sound);
            }
            return ms.ToArray();
        }

        // A game on the moon with two other clients connected before the launch.
        static void HostWithClients()
        {
            TestHost.NewGame();
            GameBoot.Network.StubAddClient(5);
            GameBoot.Network.StubAddClient(7);
            TestHost.LandOnFazbear();
        }

        static AnimatronicAI Ai(CharacterId id) => AnimatronicAI.Active.Single(a => a != null && a.character == id);

        [Fact]
        public void TheHostTellsClientsTheMapModeAndRelaysAClientsEventToTheOthers()
        {
            HostWithClients();
            foreach (ulong client in new ulong[] { 5, 7 })
                Assert.Contains(Sent, m => m.name == ModeChannel && m.target == client && BitConverter.ToInt32(m.bytes, 0) == 0);
            Assert.DoesNotContain(Sent, m => m.target == 0);

            var freddy = Ai(CharacterId.Freddy);
            var msg = Event(NetKind.Sound, freddy.NetworkObjectId, sound: AnimatronicAI.SndLaugh);
            Sent.Clear();
            AudioSource.StubPlayed.Clear();
            // An event from client 5 goes out once, byte for byte, to client 7 only, and the host
            // plays the laugh on Freddy's voice source.
            Messages.StubReceive(Channel, 5, msg);
            var relayed = Assert.Single(Sent);
            Assert.Equal((Channel, 7ul), (relayed.name, relayed.target));
            Assert.Equal(msg, relayed.bytes);
            Assert.Contains(AudioSource.StubPlayed, p => p.clip.Contains("laugh") && p.source == freddy.creatureVoice.name);
        }

        [Fact]
        public void EachKindOfEventIsSentWholeToEveryClientAndAppliedOnceOnTheHost()
        {
            HostWithClients();
            var gold = Ai(CharacterId.YellowBear);
            var foxy = Ai(CharacterId.Foxy);
            var spot = foxy.transform.position + new Vector3(2f, 0f, 1f);
            Sent.Clear();
            FazNet.Send(new NetEvent { kind = NetKind.GoldenAppear, enemy = gold.NetworkObjectId, player = 0, pos = spot, yaw = 90f });
            // The host's own event goes to 5 and then 7, each copy equal to the hand-built bytes,
            // and is applied on the host at once: state SAppear, at the spot, facing yaw 90.
            Assert.Equal(new ulong[] { 5, 7 }, Sent.Select(m => m.target));
            Assert.All(Sent, m => Assert.Equal(Event(NetKind.GoldenAppear, gold.NetworkObjectId, 0, spot, 90f), m.bytes));
            Assert.Equal(AnimatronicAI.SAppear, gold.currentBehaviourStateIndex);
            Assert.True((gold.transform.position - spot).magnitude < 0.01f);
            Assert.Equal(90f, gold.transform.eulerAngles.y, 1);

            AudioSource.StubPlayed.Clear();
            FazNet.Send(new NetEvent { kind = NetKind.GoldenDismiss, enemy = gold.NetworkObjectId });
            Assert.Equal(AnimatronicAI.SHidden, gold.currentBehaviourStateIndex);
            // Dismissing sets SHidden and plays exactly one sound from the animatronic's voice.
            Assert.Single(AudioSource.StubPlayed, p => p.source == gold.creatureVoice.name);

            // A jumpscare on player 0 turns the one who scares toward them.
            var player = GameBoot.Player.transform.position;
            Messages.StubReceive(Channel, 7, Event(NetKind.Jumpscare, foxy.NetworkObjectId, 0));
            // The turn is checked on the flat; the height difference is dropped before the angle
            // is taken.
            var to = player - foxy.transform.position; to.y = 0f;
            Assert.True(Vector3.Angle(foxy.transform.forward, to) < 1f, "Foxy did not turn to the player");
            // Received from 7, the jumpscare is passed on to 5.
            Assert.Equal(5ul, Sent[^1].target);
            Assert.Empty(StubEngine.LoggedExceptions);
        }

        [Fact]
        public void TheHostDropsMessagesItCannotReadAndEventsForUnknownEnemies()
        {
            HostWithClients();
            Sent.Clear();
            var newer = Event(NetKind.Sound, Ai(CharacterId.Freddy).NetworkObjectId, protocol: 2);
            Messages.StubReceive(Channel, 5, newer);
            Messages.StubReceive(Channel, 5, newer);
            // Two protocol-2 messages give only one log line about a different version.
            Assert.Single(ManualLogSource.StubLines, l => l.Contains("different mod version"));
            // Cut to 12 bytes, the message ends inside the player field (bytes 10 to 13), so it is
            // logged as bad; neither message is relayed.
            Messages.StubReceive(Channel, 5, Event(NetKind.Sound, 1)[..12]);
            Assert.Contains(ManualLogSource.StubLines, l => l.Contains("Bad LethalFazbear message"));
            Assert.Empty(Sent);

            // An enemy this host doesn't have: still passed on, nothing happens here.
            AudioSource.StubPlayed.Clear();
            // Id 987654 matches no animatronic here, so the event is relayed to 7 but plays
            // nothing.
            Messages.StubReceive(Channel, 5, Event(NetKind.Sound, 987654, sound: AnimatronicAI.SndLaugh));
            Assert.Equal(7ul, Assert.Single(Sent).target);
            Assert.Empty(AudioSource.StubPlayed);
        }

        [Fact]
        public void WithoutARunningNetworkEventsOnlyApplyHereAndANewSessionListensAgain()
        {
            TestHost.NewGame();
            // HostMapMode is static and outlives the test, so it is saved and put back in the
            // finally.
            int mode = FazNet.HostMapMode;
            try
            {
                var door = OfficeDoor.Build(new GameObject("Office").transform,
                    new Doorways.Fit { pos = Vector3.zero, along = Vector3.right, width = 2f, height = 2.5f }, Vector3.forward * 3f, 8, 0);
                // A map-mode message from id 0 sets the local value.
                Messages.StubReceive(ModeChannel, 0, BitConverter.GetBytes(1));
                Assert.Equal(1, FazNet.HostMapMode);

                GameBoot.Network.StubAddClient(5);
                // After shutdown, Send still closes the door here and BroadcastMapMode still sets
                // the local mode, but nothing goes out.
                GameBoot.Network.Shutdown();
                Sent.Clear();
                FazNet.Send(new NetEvent { kind = NetKind.OfficeDoor, player = 0, sound = 1 });
                Assert.True(door.Closed);
                FazNet.BroadcastMapMode(0);
                Assert.Equal(0, FazNet.HostMapMode);
                Assert.Empty(Sent);

                // A fresh host session with clients 5 and 9, stepped once, has to receive client
                // events again.
                GameBoot.Network.StartHost();
                GameBoot.Network.StubAddClient(5);
                GameBoot.Network.StubAddClient(9);
                StubEngine.Step();
                Sent.Clear();
                // A door event from 5 with state 2 opens the door here and is relayed to 9 only.
                Messages.StubReceive(Channel, 5, Event(NetKind.OfficeDoor, 0, 0, sound: 2));
                Assert.False(door.Closed);
                Assert.Equal(9ul, Assert.Single(Sent).target);
            }
            finally { FazNet.HostMapMode = mode; }
        }
    }
}
