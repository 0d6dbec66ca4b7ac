using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace HangarControl.Services.VR;

/// <summary>
/// The shared-memory bridge between the HangarControl host and its VR overlay process. The host owns the
/// mapping, writes a placement and a rendered RGBA frame for each live panel slot, and reads the pointer state
/// each slot publishes back. The mapping holds a versioned global header followed by eight panel slots, each a
/// slot header and its pixel area.
/// </summary>
public sealed class VrShare : IDisposable
{
    /// <summary>
    /// The Local\ prefix scopes the name to the current Windows session; the overlay has to open
    /// this exact name.
    /// </summary>
    public const string MappingName = "Local\\HangarControlVR";
    public const int Slots = 8;
    /// <summary>
    /// WriteFrame rejects any side above this, so it has to stay at least as large as the largest
    /// side FrameSize can return.
    /// </summary>
    public const int MaxSide = 2048; // matches VrPanelSettings.SizePx's ceiling

    private const int GlobalHeader = 256;
    private const int SlotHeader = 256;
    /// <summary>
    /// 2048 × 2048 × 4 = 16,777,216 bytes, so every slot reserves room for a full-size frame
    /// whatever the panel's actual size.
    /// </summary>
    private const int PixelBytes = MaxSide * MaxSide * 4;        // 16 MiB per slot at the cap
    private const int SlotStride = SlotHeader + PixelBytes;       // 16 MiB + 256
    /// <summary>
    /// The long cast keeps the product out of int arithmetic. At these values the mapping is 256 +
    /// 8 × 16,777,472 = 134,220,032 bytes.
    /// </summary>
    private const long Size = GlobalHeader + Slots * (long)SlotStride;

    public const uint FlagShowAll = 1u;
    public const uint FlagControllers = 2u;
    public const uint FlagCursor = 4u;
    public const uint FlagBlockSimInput = 8u;
    public const uint FlagGrabMoves = 16u;

    private const uint Magic = 0x52564348; // "HCVR"
    /// <summary>
    /// The overlay reads every offset below by fixed position, so any layout change needs a new
    /// Version.
    /// </summary>
    private const uint Version = 1;

    // Global header layout.
    private const int OffMagic = 0;
    private const int OffVersion = 4;
    private const int OffHeartbeat = 8;
    private const int OffFlags = 12;
    private const int OffSlots = 16;
    private const int OffSlotStride = 20;
    private const int OffPointerHands = 24;
    private const int OffCursorMeters = 28;
    /// <summary>
    /// Each global field is 4 bytes; the last ends at byte 36, well inside the 256-byte header.
    /// </summary>
    private const int OffReachMeters = 32;

    // Per-slot layout inside the slot header.
    private const int SeqOff = 0;
    private const int WidthOff = 4;
    private const int HeightOff = 8;
    private const int VisibleOff = 12;
    private const int EyeOff = 16;
    private const int AnchorOff = 20;
    private const int WidthMetersOff = 24;
    private const int OffsetXOff = 28;
    private const int OffsetYOff = 32;
    private const int DistanceOff = 36;
    private const int YawOff = 40;
    private const int PitchOff = 44;
    private const int RollOff = 48;
    private const int InteractiveOff = 52;
    private const int PlaceRequestOff = 56;
    private const int PlaceDoneOff = 60;
    private const int PlaceXOff = 64;
    private const int PlaceYOff = 68;
    private const int PlaceZOff = 72;
    private const int PlaceYawOff = 76;
    private const int PlacePitchOff = 80;
    private const int MoveAckOff = 84;
    private const int HoverFlagsOff = 88;
    private const int HoverLeftXOff = 92;
    private const int HoverLeftYOff = 96;
    private const int HoverRightXOff = 100;
    private const int HoverRightYOff = 104;
    private const int PressDownOff = 108;
    private const int PressUpOff = 112;
    private const int PressedOff = 116;
    private const int PressXOff = 120;
    private const int PressYOff = 124;
    private const int ScrollOff = 128;
    private const int MoveSeqOff = 132;
    private const int MoveXOff = 136;
    private const int MoveYOff = 140;
    private const int MoveZOff = 144;
    private const int MoveYawOff = 148;
    private const int MovePitchOff = 152;
    private const int MoveRollOff = 156;
    private const int GrabbedOff = 160;
    private const int CursorOnOff = 164;
    private const int CursorXOff = 168;
    /// <summary>
    /// The last slot field ends at byte 176, inside the 256-byte slot header that precedes the
    /// pixels.
    /// </summary>
    private const int CursorYOff = 172;

    private readonly MemoryMappedFile _file;
    private readonly MemoryMappedViewAccessor _view;
    private readonly IntPtr _base;
    private readonly object _gate = new();
    private readonly uint[] _seq = new uint[Slots];

    public VrShare()
    {
        // Named mappings exist only on Windows in .NET; elsewhere the map is anonymous and no
        // other process can attach to it. CreateOrOpen also attaches to a mapping that already
        // exists.
        _file = OperatingSystem.IsWindows()
            ? MemoryMappedFile.CreateOrOpen(MappingName, Size, MemoryMappedFileAccess.ReadWrite)
            : MemoryMappedFile.CreateNew(null, Size, MemoryMappedFileAccess.ReadWrite);
        _view = _file.CreateViewAccessor(0, Size, MemoryMappedFileAccess.ReadWrite);
        // A raw address is needed for the bulk Marshal.Copy in WriteFrame. Adding PointerOffset
        // makes _base point at offset 0 as passed to CreateViewAccessor.
        _base = _view.SafeMemoryMappedViewHandle.DangerousGetHandle() + (nint)_view.PointerOffset;

        // The magic is written last, so a reader that sees it also sees the rest of the header.
        _view.Write(OffVersion, Version);
        _view.Write(OffSlots, Slots);
        _view.Write(OffSlotStride, SlotStride);
        // These match the VrSettings initial values: all five flags on, hands 0, the 12 mm cursor
        // as 0.012 m, and a 2.0 m reach.
        _view.Write(OffFlags, FlagShowAll | FlagControllers | FlagCursor | FlagBlockSimInput | FlagGrabMoves);
        _view.Write(OffPointerHands, 0u);
        _view.Write(OffCursorMeters, 0.012f);
        _view.Write(OffReachMeters, 2.0f);
        // A reopened mapping may still hold an earlier run's slot state, so every slot starts
        // hidden.
        for (int i = 0; i < Slots; i++) { ClearSlot(i); }
        Heartbeat();
        _view.Write(OffMagic, Magic);
    }

    private static long SlotBase(int slot) => GlobalHeader + slot * (long)SlotStride;

    /// <summary>Stamps the host heartbeat (Environment.TickCount). Also called every time a frame is written.</summary>
    public void Heartbeat() => _view.Write(OffHeartbeat, (uint)Environment.TickCount);

    public void SetGlobal(uint flags, int pointerHands, float cursorMeters, float reachMeters)
    {
        lock (_gate)
        {
            _view.Write(OffFlags, flags);
            _view.Write(OffPointerHands, (uint)Math.Clamp(pointerHands, 0, 2));
            // Cursor size and reach go out in metres and are written as given, with no range check
            // here.
            _view.Write(OffCursorMeters, cursorMeters);
            _view.Write(OffReachMeters, reachMeters);
        }
    }

    /// <summary>Zeros the visibility, frame size and pointer fields of a slot, so a reused slot hides its panel until a fresh placement arrives and carries no stale pointer state across the hand-off.</summary>
    public void ClearSlot(int slot)
    {
        lock (_gate)
        {
            long baseAt = SlotBase(slot);
            _view.Write(baseAt + VisibleOff, 0u);
            // Zero the frame size too, so a reader that ignores Sequence and reads the header alone never trusts a zeroed visibility flag paired with the previous frame's dimensions.
            _view.Write(baseAt + WidthOff, 0u);
            _view.Write(baseAt + HeightOff, 0u);
            _view.Write(baseAt + InteractiveOff, 0u);
            _view.Write(baseAt + HoverFlagsOff, 0u);
            _view.Write(baseAt + PressedOff, 0u);
            _view.Write(baseAt + GrabbedOff, 0u);
            _view.Write(baseAt + CursorOnOff, 0u);
            // With the counter back at 0, the next WriteFrame publishes 1 and then 2.
            _seq[slot] = 0;
            _view.Write(baseAt + SeqOff, 0u); // even means stable
        }
    }

    /// <summary>
    /// Placement fields carry no sequence number. Visible is written last, so the flag changes only
    /// after the other fields.
    /// </summary>
    public void SetPlacement(int slot, bool visible, int eye, int anchor, float widthMeters, float offsetX, float offsetY, float distance, float yawDeg, float pitchDeg, float rollDeg, bool interactive)
    {
        lock (_gate)
        {
            long baseAt = SlotBase(slot);
            _view.Write(baseAt + YawOff, yawDeg);
            _view.Write(baseAt + PitchOff, pitchDeg);
            _view.Write(baseAt + RollOff, rollDeg);
            _view.Write(baseAt + EyeOff, (uint)eye);
            _view.Write(baseAt + AnchorOff, (uint)anchor);
            _view.Write(baseAt + WidthMetersOff, widthMeters);
            _view.Write(baseAt + OffsetXOff, offsetX);
            _view.Write(baseAt + OffsetYOff, offsetY);
            _view.Write(baseAt + DistanceOff, distance);
            _view.Write(baseAt + InteractiveOff, interactive ? 1u : 0u);
            _view.Write(baseAt + VisibleOff, visible ? 1u : 0u);
        }
    }

    /// <summary>Copies one rendered frame into the slot's pixel area. The sequence number goes odd, then even around the copy, so the overlay can tell a torn write from a finished one.</summary>
    public void WriteFrame(int slot, int width, int height, byte[] rgba, int offset = 0)
    {
        if (width <= 0 || height <= 0 || width > MaxSide || height > MaxSide) { return; }
        // This is at most 2048 × 2048 × 4 = 16,777,216 bytes, which fits both an int and the
        // slot's pixel area.
        int length = width * height * 4;
        // A buffer that is too short skips the frame silently, leaving the previous frame and the
        // sequence unchanged.
        if (rgba.Length - offset < length) { return; }

        lock (_gate)
        {
            long baseAt = SlotBase(slot);
            _seq[slot]++;
            _view.Write(baseAt + SeqOff, _seq[slot]); // odd: write in progress
            _view.Write(baseAt + WidthOff, (uint)width);
            _view.Write(baseAt + HeightOff, (uint)height);
            Marshal.Copy(rgba, offset, _base + (nint)(baseAt + SlotHeader), length);
            _seq[slot]++;
            _view.Write(baseAt + SeqOff, _seq[slot]); // even: stable
            // A written frame also counts as a sign of life, so a steady frame stream keeps the
            // heartbeat fresh.
            Heartbeat();
        }
    }

    /// <summary>Asks the overlay to place panel <paramref name="slot"/>. The new request number never equals the last answered one, so it always reads as a new request.</summary>
    public uint RequestPlace(int slot)
    {
        lock (_gate)
        {
            long baseAt = SlotBase(slot);
            // This builds on the last request number, not on the answer, and uint arithmetic wraps
            // from 4,294,967,295 to 0. Example: a stored request of 4 with an answer of 5 gives 5,
            // which collides and becomes 6.
            uint request = _view.ReadUInt32(baseAt + PlaceRequestOff) + 1;
            if (request == _view.ReadUInt32(baseAt + PlaceDoneOff)) { request++; }
            _view.Write(baseAt + PlaceRequestOff, request);
            return request;
        }
    }

    /// <summary>The overlay's placement answer for panel <paramref name="slot"/>, valid once a result carries <paramref name="request"/>.</summary>
    public bool TryPlaceResult(int slot, uint request, out float x, out float y, out float z, out float yawDeg, out float pitchDeg)
    {
        lock (_gate)
        {
            long baseAt = SlotBase(slot);
            x = y = z = yawDeg = pitchDeg = 0f;
            // Only an exact match counts, so an answer to an older request is ignored.
            if (_view.ReadUInt32(baseAt + PlaceDoneOff) != request) { return false; }
            x = _view.ReadSingle(baseAt + PlaceXOff);
            y = _view.ReadSingle(baseAt + PlaceYOff);
            z = _view.ReadSingle(baseAt + PlaceZOff);
            yawDeg = _view.ReadSingle(baseAt + PlaceYawOff);
            pitchDeg = _view.ReadSingle(baseAt + PlacePitchOff);
            // Non-finite values are rejected.
            return float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z) && float.IsFinite(yawDeg) && float.IsFinite(pitchDeg);
        }
    }

    /// <summary>Reads one slot's latest pointer state, without taking the lock.</summary>
    public PointerState ReadPointer(int slot)
    {
        // Fields are read one at a time with no sequence check, so one result can combine values
        // from two overlay updates.
        long baseAt = SlotBase(slot);
        return new PointerState
        {
            HoverFlags = _view.ReadUInt32(baseAt + HoverFlagsOff),
            HoverLeftX = _view.ReadSingle(baseAt + HoverLeftXOff),
            HoverLeftY = _view.ReadSingle(baseAt + HoverLeftYOff),
            HoverRightX = _view.ReadSingle(baseAt + HoverRightXOff),
            HoverRightY = _view.ReadSingle(baseAt + HoverRightYOff),
            PressDownCount = _view.ReadUInt32(baseAt + PressDownOff),
            PressUpCount = _view.ReadUInt32(baseAt + PressUpOff),
            Pressed = _view.ReadUInt32(baseAt + PressedOff),
            PressX = _view.ReadSingle(baseAt + PressXOff),
            PressY = _view.ReadSingle(baseAt + PressYOff),
            ScrollAccum = _view.ReadSingle(baseAt + ScrollOff),
            MoveSeq = _view.ReadUInt32(baseAt + MoveSeqOff),
            MoveX = _view.ReadSingle(baseAt + MoveXOff),
            MoveY = _view.ReadSingle(baseAt + MoveYOff),
            MoveZ = _view.ReadSingle(baseAt + MoveZOff),
            MoveYawDeg = _view.ReadSingle(baseAt + MoveYawOff),
            MovePitchDeg = _view.ReadSingle(baseAt + MovePitchOff),
            MoveRollDeg = _view.ReadSingle(baseAt + MoveRollOff),
            Grabbed = _view.ReadUInt32(baseAt + GrabbedOff) != 0
        };
    }

    /// <summary>Sets the cursor for panel <paramref name="slot"/>: a panel-space point, or off.</summary>
    public void SetCursor(int slot, bool on, float x, float y)
    {
        // X and Y are written before the on flag, so the flag change follows the coordinates. No
        // lock is taken here, unlike the placement writers.
        long baseAt = SlotBase(slot);
        _view.Write(baseAt + CursorXOff, x);
        _view.Write(baseAt + CursorYOff, y);
        _view.Write(baseAt + CursorOnOff, on ? 1u : 0u);
    }

    /// <summary>
    /// Writes the given move number into the slot's MoveAck field, without taking the lock.
    /// </summary>
    public void AckMove(int slot, uint moveSeq) => _view.Write(SlotBase(slot) + MoveAckOff, moveSeq);

    /// <summary>Hides every slot and clears the magic before releasing the mapping.</summary>
    public void Dispose()
    {
        try
        {
            // The try blocks are separate, so a failure while hiding slots still lets the magic be
            // cleared and the mapping released.
            for (int i = 0; i < Slots; i++) { _view.Write(SlotBase(i) + VisibleOff, 0u); }
        }
        catch { }
        try { _view.Write(OffMagic, 0u); }
        catch { }
        // The view is released before the mapping it came from.
        _view.Dispose();
        _file.Dispose();
    }

    /// <summary>The pointer state the overlay publishes for one slot: hover positions of each controller ray, press and scroll counters, a move request and the grab flag.</summary>
    public struct PointerState
    {
        public uint HoverFlags;
        public float HoverLeftX, HoverLeftY, HoverRightX, HoverRightY;
        public uint PressDownCount, PressUpCount, Pressed;
        public float PressX, PressY;
        public float ScrollAccum;
        public uint MoveSeq;
        public float MoveX, MoveY, MoveZ;
        public float MoveYawDeg, MovePitchDeg, MoveRollDeg;
        public bool Grabbed;
    }}
