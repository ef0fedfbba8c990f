/*
 * Tracks per-unit state around a FrameRecord and holds a noise lease for whichever pilot currently
 * hosts the unit, disposing the old lease whenever a different pilot is set.
 */
using System.Numerics;
using ForgeAudio;
using ForgeCore;
using Gear;
using Player;
using ForgeOrdnanceLib;
using UnityEngine;

namespace ForgeOrdnanceFrames;

sealed internal class FrameUnit
{
  internal FrameUnit(FrameRecord record) { Record = record; }

  internal FrameRecord Record { get; }

  internal FrameVisual? Visual;
  internal bool Dirty;
  internal float NextSend;
  internal bool RetainPending;
  internal float NextRepel;

  internal bool SentShieldUp = true;
  internal int HostPilotIndex = -1;

  Player.PlayerAgent? _hostPilot;
  ForgeCore.PlayerNoiseLease? _noise;
  internal Player.PlayerAgent? HostPilot
  {
    get => _hostPilot;
    set
    {
      // Setting the same pilot again returns early, so the current lease is kept rather than
      // disposed and recreated.
      if (ReferenceEquals(_hostPilot, value)) return;
      _noise?.Dispose(); _noise = null;
      _hostPilot = value;
      if (value != null) _noise = Noise.Scale(value);
    }
  }
}
