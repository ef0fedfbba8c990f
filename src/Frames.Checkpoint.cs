/*
 * Keeps a snapshot of live exosuit records and replicates it as a stream of Begin, entry and
 * Commit messages. Capture builds the local snapshot under a new revision, and Messages emits it.
 * On the receiving end, Receive gathers entries into a side list and installs them only at a
 * matching Commit. Restore rebuilds records from whichever snapshot is installed. IsComplete gates
 * both Messages and Restore, so a half-received snapshot is never passed on or restored.
 */
namespace ForgeOrdnanceFrames;

using System;
using System.Collections.Generic;

internal sealed class FrameCheckpoint
{
    private List<FrameCheckpointMessage> _entries = [];
    /// <summary>
    /// Null when no transfer is being gathered or the current one was abandoned; Commit then
    /// installs nothing.
    /// </summary>
    private List<FrameCheckpointMessage> _incoming;
    private Int32 _expected;
    private UInt32 _incomingRevision;

    internal Int32 Count => this._entries.Count;

    internal UInt32 Revision { get; private set; }

    internal Boolean IsComplete { get; private set; }

    internal void Capture(IEnumerable<FrameRecord> records, Single now)
    {
        // The higher revision lets this snapshot pass a receiver's check against older ones.
        this.Revision++;
        this.IsComplete = true;
        // A local capture supersedes any snapshot that was arriving.
        this.CancelIncoming();
        this._entries.Clear();
        foreach (FrameRecord record in records)
        {
            if (record.State == FrameState.Destroyed) continue;
            FrameStateMessage state = FrameStateMessage.From(record, now, FrameEjection.None);

            // Restored suits come back operational and unpiloted with no timers
            // running; of the flags only bit 2 carries over.
            state.State = (Byte)FrameState.Idle;
            state.Pilot = 0;
            state.Flags &= 2;
            state.BoostRemaining = state.StateRemaining = 0f;
            state.SiegeDeployRemaining = 0f;

            this._entries.Add(new FrameCheckpointMessage
            {
                Kind = FrameCheckpointMessage.Entry,
                Revision = this.Revision,
                Thrower = record.Thrower,
                ThrowId = record.ThrowId,
                State = state,
            });
        }
    }

    internal IEnumerable<FrameCheckpointMessage> Messages()
    {
        if (!this.IsComplete) yield break;

        yield return new FrameCheckpointMessage
        {
            Kind = FrameCheckpointMessage.Begin,
            Revision = this.Revision,
            Count = this.Count,
        };

        foreach (FrameCheckpointMessage entry in this._entries) yield return entry;

        yield return new FrameCheckpointMessage
        {
            Kind = FrameCheckpointMessage.Commit,
            Revision = this.Revision,
        };
    }

    internal void Receive(FrameCheckpointMessage message)
    {
        switch (message.Kind)
        {
            case FrameCheckpointMessage.Begin:
                // Stale snapshots are ignored, and an equal revision restarts the transfer. From
                // here the checkpoint stays incomplete until a matching Commit succeeds.
                if (message.Revision < this.Revision) return;
                this.IsComplete = false;
                this.Revision = message.Revision;
                this._incomingRevision = message.Revision;
                this._expected = message.Count;
                // A negative count leaves no list to gather into, so this transfer can never
                // commit.
                this._incoming = message.Count < 0
                    ? null
                    : [];
                break;

            case FrameCheckpointMessage.Entry:
                if (this._incoming is null || message.Revision != this._incomingRevision) return;
                // Too many entries, or a repeated Thrower and ThrowId pair, abandons the whole
                // transfer; with 3 entries announced, a fourth drops it.
                if (this._incoming.Count >= this._expected
                    || this._incoming.Exists(entry => entry.Thrower == message.Thrower
                        && entry.ThrowId == message.ThrowId))
                {
                    this._incoming = null;
                    return;
                }
                this._incoming.Add(message);
                break;

            case FrameCheckpointMessage.Commit:
                if (message.Revision != this._incomingRevision) return;
                // A short transfer, for example 2 of 3 entries, is discarded here and the
                // checkpoint stays incomplete.
                if (this._incoming is not null && this._incoming.Count == this._expected)
                {
                    this._entries = this._incoming;
                    this.Revision = this._incomingRevision;
                    this.IsComplete = true;
                }
                this._incoming = null;
                break;
        }
    }

    internal List<FrameRecord> Restore(
        IReadOnlyDictionary<UInt64, FrameSpec> specs, Single now, UInt32 sequence)
    {
        if (!this.IsComplete)
            throw new InvalidOperationException(
                "Cannot restore exosuits: the checkpoint snapshot is incomplete; awaiting resynchronization.");

        var records = new List<FrameRecord>();
        // New sequence numbers must exceed both the given value and every stored one: given 5 with
        // stored values 7 and 3, the restored records get 8 and 9.
        foreach (FrameCheckpointMessage entry in this._entries)
            sequence = Math.Max(sequence, entry.State.Sequence);
        foreach (FrameCheckpointMessage entry in this._entries)
        {
            // A missing model or an invalid state aborts the whole restore, and no partial list is
            // returned.
            if (!specs.TryGetValue(entry.State.Spec, out FrameSpec spec))
                throw new InvalidOperationException(
                    $"Cannot restore exosuit {entry.ThrowId}: checkpoint model {entry.State.Spec} is unavailable.");
            var record = new FrameRecord(entry.Thrower, entry.ThrowId, spec);
            if (!entry.State.ApplyTo(record, now))
                throw new InvalidOperationException(
                    $"Invalid checkpoint state for exosuit {entry.ThrowId}.");
            record.Sequence = ++sequence;
            records.Add(record);
        }
        return records;
    }

    internal void CancelIncoming() => this._incoming = null;

    /// <summary>
    /// Keeps the entries and the revision; only sending and restoring stop until a new capture or
    /// commit.
    /// </summary>
    internal void Invalidate()
    {
        this.IsComplete = false;
        this.CancelIncoming();
    }

    internal void Clear()
    {
        this._entries.Clear();
        // Revision 0 lets any incoming Begin be accepted.
        this.Revision = 0;
        this.Invalidate();
    }
}
