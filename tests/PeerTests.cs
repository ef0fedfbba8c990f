/*
 * Plays a peer in-process by building packets and handing them to Net.Receive, then waits
 * simulated frames and reads the suits in FrameWorld. Helpers encode Forge Ordnance State packets,
 * the plug-in's own Checkpoint and Request messages, and a Begin, Entry and Commit snapshot from
 * one source. Client resets the level with remote player 2 as master. Because the plug-in and
 * session are loaded once per run, each test's finally block gives mastership back to player 1 and
 * removes the players it joined.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ForgeCore;
using ForgeOrdnance;
using UnityEngine;
using Xunit;
using Game = Stubs.Game;

namespace ForgeOrdnanceFrames.Tests;

// Job 12 in one process: the packets a peer would send, handed to Net.Receive.
public class PeerTests
{
    /// <summary>
    /// Keeps every outbound packet with its target so the host's replies can be read back, and
    /// reports players 2 and 3 as peers.
    /// </summary>
    private sealed class Recorder : INetLink
    {
        internal readonly List<(ulong To, byte[] Packet)> Sent = new();
        public IReadOnlyCollection<ulong> Peers { get; } = new ulong[] { 2, 3 };
        public void Send(ulong to, byte[] packet) => Sent.Add((to, packet));
    }

    /// <summary>
    /// Parsed once from the unedited sample, so records built by Message use the same model the
    /// client receives by Define.
    /// </summary>
    private static readonly FrameSpec Sample = Host.Spec();

    /// <summary>
    /// Frames an unmanaged message as the plug-in's own packet: the channel Plugin.Id, the message
    /// name, then the struct's raw bytes.
    /// </summary>
    private static void Receive<T>(ulong from, string name, T message) where T : unmanaged
        => Host.Receive(from, Plugin.Id, name, w => w.Write(FrameMessages.ToBytes(message)));

    // Forge Ordnance's state of thrower 2's throw, from the master (2).
    private static void State(uint throwId, FrameStateMessage state, bool replayed) => Host.Receive(2, "ForgeOrdnance", "State", w =>
    {
        // Field order is the world epoch, the payload name, thrower 2, the throw id, a byte
        // written as 1, the replayed flag, then the length-prefixed state bytes; the receiver
        // reads them in this order.
        var data = FrameMessages.ToBytes(state);
        w.Write(OrdnanceApi.WorldEpoch); w.Write("frames.Exosuit"); w.Write(2UL); w.Write(throwId); w.Write((byte)1);
        w.Write(replayed); w.Write(data.Length); w.Write(data);
    });

    /// <summary>
    /// A record of thrower 2 at sequence 1, stamped with the current time and no ejection; callers
    /// change Sequence, Armor or Spec on the copy before sending.
    /// </summary>
    private static FrameStateMessage Message(FrameState state, ulong authority)
        => FrameStateMessage.From(new FrameRecord(2, 0, Sample) { State = state, Authority = authority, Sequence = 1 }, Time.time, FrameEjection.None);

    private static void Checkpoint(ulong from, byte kind, uint revision, uint throwId = 0) => Receive(from, "Checkpoint", new FrameCheckpointMessage
    {
        Kind = kind, Revision = revision, Count = 1, Thrower = from, ThrowId = throwId, State = Message(FrameState.Idle, 0),
    });

    /// <summary>
    /// One whole snapshot from a single peer at one revision, followed by a short wait so the
    /// commit is acted on.
    /// </summary>
    private static void Snapshot(ulong from, uint revision, uint throwId)
    {
        Checkpoint(from, FrameCheckpointMessage.Begin, revision);
        Checkpoint(from, FrameCheckpointMessage.Entry, revision, throwId);
        Checkpoint(from, FrameCheckpointMessage.Commit, revision);
        Host.Wait(0.05f);
    }

    /// <summary>
    /// Raising the reload event rebuilds suits from whichever snapshot was accepted; each restored
    /// suit is listed as its thrower and throw id.
    /// </summary>
    private static (ulong, uint)[] Restored()
    {
        Host.Capture(GameEvents.RaiseCheckpointReloaded);
        return FrameWorld.All.Select(u => (u.Record.Thrower, u.Record.ThrowId)).ToArray();
    }

    private static FrameRecord Find(uint throwId) => FrameWorld.All.Select(u => u.Record).FirstOrDefault(r => r.Thrower == 2 && r.ThrowId == throwId);

    // A fresh level where the remote player 2 is the master, which hands this client the sample definition.
    private static void Client()
    {
        Host.Fresh();
        Host.Capture(() => { Game.Join(2, "Remote", local: false, master: false); Game.SetMaster(2); });
        // Define carries the epoch and the sample's path, which gives the client the model that
        // later State and Arrive packets refer to.
        Host.Receive(2, "ForgeOrdnance", "Define", w => { w.Write(OrdnanceApi.WorldEpoch); w.Write(Host.Definition()); });
        Host.Wait(0.1f);
    }

    private static void Request(ulong from, FrameRecord r, FrameRequestKind kind, ulong? epoch = null, uint? drive = null)
        => Receive(from, "Request", new FrameRequestMessage
        {
            Thrower = r.Thrower, ThrowId = r.ThrowId, Kind = (byte)kind, Epoch = epoch ?? OrdnanceApi.WorldEpoch, Drive = drive ?? r.Drive,
        });

    [Fact]
    public void AClientAppliesOnlyTheMastersStateHoldsALiveArrivalUntilItLandsAndShowsNoUnknownModel()
    {
        Client();
        try
        {
            // Authority 1 is this client rather than master 2, so the state is expected to be
            // ignored and no suit created.
            State(1, Message(FrameState.Idle, authority: 1), replayed: false);
            Host.Wait(0.05f);
            Assert.Null(Find(1));

            // A live arrival from the master is expected to be held: no suit until the Arrive
            // packet for throw 2 comes, and then it carries the held sequence 3 and armor 55.
            var arriving = Message(FrameState.Arriving, 2);
            arriving.Sequence = 3;
            arriving.Armor = 55f;
            State(2, arriving, replayed: false);
            Host.Wait(0.05f);
            Assert.Null(Find(2));
            Host.Receive(2, "ForgeOrdnance", "Arrive", w =>
            {
                w.Write(OrdnanceApi.WorldEpoch); w.Write(Host.Definition()); w.Write(2UL); w.Write(2u);
                w.Write(4f); w.Write(0f); w.Write(6f); w.Write(0f); w.Write(false);
            });
            Host.Wait(0.05f);
            Assert.Equal((FrameState.Arriving, 3u, 55f), (Find(2).State, Find(2).Sequence, Find(2).Armor));

            // A replayed state needs no Arrive packet; the suit appears at once with the state's
            // armor.
            State(3, arriving, replayed: true);
            Host.Wait(0.05f);
            Assert.Equal(55f, Find(3)?.Armor);

            // Spec 1 names no defined model; sent twice, it must still print a single error and
            // create no suit.
            var unknown = Message(FrameState.Idle, 2);
            unknown.Spec = 1;
            State(77, unknown, replayed: false);
            State(77, unknown, replayed: false);
            var said = Host.Wait(0.05f);
            Assert.Single(said.Split('\n'), line => line.Contains("error: Exosuit 77 uses a model"));
            Assert.Null(Find(77));
        }
        finally { Host.Capture(() => { Game.SetMaster(1); Game.Leave(2); }); }
    }

    [Fact]
    public void CheckpointDataComesToAClientOnlyFromTheMasterAndToAHostOnlyWhileMissingFromOneSource()
    {
        Client();
        try
        {
            // Snapshot revision 5 from master 2 is restored, while revision 6 from non-master 3 is
            // expected to be ignored.
            Host.Capture(() => Game.Join(3, "Third", local: false, master: false));
            Snapshot(2, 5, throwId: 1);
            Snapshot(3, 6, throwId: 1);
            Assert.Equal(new[] { (2UL, 1u) }, Restored());

            // The client's snapshot lapses at a checkpoint, then it becomes the host: it takes the first source.
            Host.Capture(() => { GameEvents.RaiseCheckpointReached(); Game.SetMaster(1); });
            Host.Wait(0.1f);
            // Two sources interleave begin, entry and commit; the host keeps the one that began
            // first (2, revision 7, throw 2), and source 3's later full snapshot is not taken once
            // one is held.
            Checkpoint(2, FrameCheckpointMessage.Begin, 7);
            Checkpoint(3, FrameCheckpointMessage.Begin, 8);
            Checkpoint(3, FrameCheckpointMessage.Entry, 8, 2);
            Checkpoint(2, FrameCheckpointMessage.Entry, 7, 2);
            Checkpoint(3, FrameCheckpointMessage.Commit, 8);
            Checkpoint(2, FrameCheckpointMessage.Commit, 7);
            Host.Wait(0.05f);
            Snapshot(3, 9, throwId: 3);
            Assert.Equal(new[] { (2UL, 2u) }, Restored());
        }
        finally { Host.Capture(() => { Game.SetMaster(1); Game.Leave(3); Game.Leave(2); }); }
    }

    [Fact]
    public void TheHostDropsRequestsOfAnotherWorldAnAbsentPlayerOrAnEarlierRideAndRejectsAnExitByAnother()
    {
        Host.Fresh();
        Host.Throw(new Vector3(2f, 0f, 3f), plant: true);
        // Read before any request so its Drive can be reused for the stale exit further on.
        var r = FrameWorld.All[0].Record;
        var link = new Recorder();
        try
        {
            SNetwork.SNet_Player third = null;
            Host.Capture(() =>
            {
                Game.SpawnPlayer(Game.Join(2, "Remote", local: false, master: false), new Vector3(2f, 0f, 2.15f), local: false);
                third = Game.Join(3, "Third", local: false, master: false);
            });
            Net.Link = link;
            // An epoch one ahead belongs to another world and player 3 has no agent yet, so both
            // enter requests are dropped with no error and the suit stays Idle.
            Request(2, r, FrameRequestKind.Enter, epoch: OrdnanceApi.WorldEpoch + 1);
            Request(3, r, FrameRequestKind.Enter);
            Assert.DoesNotContain("error:", Host.Wait(0.1f));
            Assert.Equal(FrameState.Idle, r.State);

            // The Drive of the idle suit; once player 2's ride has begun, an exit carrying it
            // counts as an earlier ride and is dropped without a reply.
            var earlier = r.Drive;
            Request(2, r, FrameRequestKind.Enter);
            Host.Wait(FrameSequence.EnterSeconds + 0.2f);
            Assert.Equal((FrameState.Piloted, 2UL), (r.State, r.Pilot));

            // With an agent spawned, player 3's exit reaches the pilot check and is rejected as
            // NotPilot rather than dropped.
            Host.Capture(() => Game.SpawnPlayer(third, new Vector3(2f, 0f, 5f), local: false));
            Request(2, r, FrameRequestKind.Exit, drive: earlier);
            Request(3, r, FrameRequestKind.Exit);
            Host.Wait(0.1f);
            Assert.Equal(FrameState.Piloted, r.State);
            // Each packet is read as channel, name and up to 64 message bytes; the && stops
            // reading when the channel differs, and only Reject messages are kept, so exactly one,
            // to player 3, is expected.
            var rejects = link.Sent.Select(s => (s.To, Reader: new BinaryReader(new MemoryStream(s.Packet))))
                .Where(s => s.Reader.ReadString() == Plugin.Id && s.Reader.ReadString() == "Reject")
                .Select(s => FrameMessages.TryRead<FrameRejectMessage>(s.Reader.ReadBytes(64), out var m)
                    ? (s.To, (FrameRequestKind)m.Kind, (FrameRejection)m.Reason) : default);
            Assert.Equal(new[] { (3UL, FrameRequestKind.Exit, FrameRejection.NotPilot) }, rejects);

            // The pilot's own exit with the current Drive is accepted and begins Exiting.
            Request(2, r, FrameRequestKind.Exit);
            Host.Wait(0.1f);
            Assert.Equal(FrameState.Exiting, r.State);
        }
        finally
        {
            Net.Link = null;
            Host.Capture(() => { Game.Leave(3); Game.Leave(2); });
        }
    }
}
