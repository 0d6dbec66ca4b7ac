using System;
using System.Collections.Generic;
using System.Text;

namespace HangarControl.Services.WinWing;

/// <summary>
/// Single character cell in the 14×24 MCDU display.
/// Each cell is encoded as 2 style bytes followed by the UTF-8 bytes of its character.
/// </summary>
public struct McduCell
{
    /// <summary>The character to display at this cell position.</summary>
    public char Character;
    /// <summary>Foreground (text) colour for this cell.</summary>
    public McduHidProtocol.McduColour Foreground;
    /// <summary>Background colour for this cell.</summary>
    public McduHidProtocol.McduColour Background;
    /// <summary>True if this cell uses small font rendering.</summary>
    public bool IsSmall;

    /// <summary>Returns a space character with default white-on-black styling.</summary>
    public static McduCell Empty => new()
    {
        Character = ' ',
        Foreground = McduHidProtocol.McduColour.White,
        Background = McduHidProtocol.McduColour.Black,
        IsSmall = false
    };

    /// <summary>Performs a value-based equality comparison across all cell fields.</summary>
    public bool Equals(McduCell other) =>
        Character == other.Character &&
        Foreground == other.Foreground &&
        Background == other.Background &&
        IsSmall == other.IsSmall;
}

/// <summary>
/// In-memory representation of the MCDU 14×24 display.
/// Supports cursor positioning, colour switching, and multi-byte packet encoding.
/// Tracks the last sent frame to detect changes.
/// </summary>
public sealed class McduScreenBuffer
{
    public int CursorRow => _cursorRow;
    public int CursorCol => _cursorCol;
    public McduHidProtocol.McduColour CurrentForeground => _currentFg;
    public McduHidProtocol.McduColour CurrentBackground => _currentBg;
    public bool CurrentSmall => _currentSmall;
    /// <summary>
    /// _cells is edited by callers, _previousCells holds the last committed frame, and
    /// _sendSnapshot holds the frame ToDisplayPackets encoded. All three are 14×24.
    /// </summary>
    private readonly McduCell[,] _cells =
        new McduCell[McduHidProtocol.SCREEN_ROWS, McduHidProtocol.SCREEN_COLS];
    private readonly McduCell[,] _previousCells =
        new McduCell[McduHidProtocol.SCREEN_ROWS, McduHidProtocol.SCREEN_COLS];
    /// <summary>
    /// Starts true so the first HasChanges call reports a change without scanning.
    /// </summary>
    private bool _hasChanges = true;
    private readonly object _sync = new();
    /// <summary>
    /// MarkSent commits this copy rather than _cells, so edits made while packets were being
    /// written still count as changes.
    /// </summary>
    private readonly McduCell[,] _sendSnapshot =
        new McduCell[McduHidProtocol.SCREEN_ROWS, McduHidProtocol.SCREEN_COLS];
    private bool _hasSnapshot;
    /// <summary>
    /// These scratch buffers are shared, so ToDisplayPackets must not run twice at once on the same
    /// instance. One UTF-16 char encodes to at most 3 UTF-8 bytes, which fits in 4.
    /// </summary>
    private readonly char[] _encodeCharBuf = new char[1];
    private readonly byte[] _encodeUtf8Buf = new byte[4];
    private int _cursorRow, _cursorCol;
    private McduHidProtocol.McduColour _currentFg = McduHidProtocol.McduColour.White;
    private McduHidProtocol.McduColour _currentBg = McduHidProtocol.McduColour.Black;
    private bool _currentSmall;

    /// <summary>Initializes the buffer with all cells cleared to default white-on-black styling.</summary>
    public McduScreenBuffer()
    {
        // Previous cells hold '\0', which no blank cell equals, so every cell differs on the first
        // diff.
        Clear();
        for (int r = 0; r < McduHidProtocol.SCREEN_ROWS; r++)
            for (int c = 0; c < McduHidProtocol.SCREEN_COLS; c++)
                _previousCells[r, c] = new McduCell { Character = '\0' }; // force first render
    }

    // ── Cell access ──────────────────────────────────────────────────────────────

    /// <summary>Returns the McduCell at the specified row/column position.</summary>
    public McduCell GetCell(int row, int col) => _cells[row, col];

    /// <summary>Sets character, colours, and size styling on a specific cell.</summary>
    public void SetCell(int row, int col, char ch,
                         McduHidProtocol.McduColour fg, McduHidProtocol.McduColour bg, bool small)
    {
        // There is no bounds check: a row outside 0–13 or a column outside 0–23 throws
        // IndexOutOfRangeException. These writes are not made under the lock.
        _cells[row, col].Character = ch;
        _cells[row, col].Foreground = fg;
        _cells[row, col].Background = bg;
        _cells[row, col].IsSmall = small;
    }

    // ── Cursor + styling ─────────────────────────────────────────────────────────

    /// <summary>Moves the cursor to the specified row/column, clamped to display bounds.</summary>
    public McduScreenBuffer Goto(int row, int col)
    {
        // Example: Goto(20, -3) places the cursor at (13, 0).
        _cursorRow = Math.Clamp(row, 0, McduHidProtocol.SCREEN_ROWS - 1);
        _cursorCol = Math.Clamp(col, 0, McduHidProtocol.SCREEN_COLS - 1);
        return this;
    }

    /// <summary>Sets the foreground colour applied to subsequent writes until changed.</summary>
    public McduScreenBuffer Fg(McduHidProtocol.McduColour colour)
    {
        _currentFg = colour;
        return this;
    }

    /// <summary>Sets the background colour applied to subsequent writes until changed.</summary>
    public McduScreenBuffer Bg(McduHidProtocol.McduColour colour)
    {
        _currentBg = colour;
        return this;
    }

    /// <summary>Enables or disables small font rendering for subsequent writes.</summary>
    public McduScreenBuffer Small(bool small = true)
    {
        _currentSmall = small;
        return this;
    }

    /// <summary>Resets to the large (normal) character size.</summary>
    public McduScreenBuffer Large()
    {
        _currentSmall = false;
        return this;
    }

    // ── Write ────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Writes string into the buffer at the cursor position using the current
    /// foreground/background colour and size (advances cursor, clamps to right-edge).
    /// </summary>
    public McduScreenBuffer Write(string text)
    {
        // Null text is ignored. The cursor does not wrap: once it reaches column 24, further
        // writes on that row are dropped until Goto.
        if (text == null) return this;
        foreach (char ch in text)
        {
            if (_cursorCol >= McduHidProtocol.SCREEN_COLS) break;
            SetCell(_cursorRow, _cursorCol, ch, _currentFg, _currentBg, _currentSmall);
            _cursorCol++;
        }
        return this;
    }

    /// <summary>Writes a single character and advances the cursor by one position.</summary>
    public McduScreenBuffer Write(char ch)
    {
        if (_cursorCol >= McduHidProtocol.SCREEN_COLS) return this;
        SetCell(_cursorRow, _cursorCol, ch, _currentFg, _currentBg, _currentSmall);
        _cursorCol++;
        return this;
    }

    /// <summary>Writes string placing it centered (simple center fill, truncated at right edge).</summary>
    public McduScreenBuffer WriteCentered(int row, string text)
    {
        if (text == null) return this;
        // Example: a 5-character string starts at (24 - 5) / 2 = 9. Text longer than 24 starts at
        // 0 and is cut at the right edge.
        int startCol = Math.Max(0, (McduHidProtocol.SCREEN_COLS - text.Length) / 2);
        Goto(row, startCol);
        return Write(text);
    }

    /// <summary>Write string placing its last character at the right edge (column 23).</summary>
    public McduScreenBuffer WriteRight(int row, string text)
    {
        if (text == null) return this;
        // Example: "ABC" starts at column 21. Text longer than 24 starts at 0 and keeps its left
        // part.
        int endCol = Math.Max(0, McduHidProtocol.SCREEN_COLS - text.Length);
        Goto(row, endCol);
        return Write(text);
    }

    // ── Clear ────────────────────────────────────────────────────────────────────

    /// <summary>Fills the entire buffer with blank cells and resets cursor/styling to defaults.</summary>
    public void Clear()
    {
        // Runs without the lock. _previousCells stays untouched so the next diff sees the clear.
        for (int r = 0; r < McduHidProtocol.SCREEN_ROWS; r++)
            for (int c = 0; c < McduHidProtocol.SCREEN_COLS; c++)
                _cells[r, c] = McduCell.Empty;
        _cursorRow = 0;
        _cursorCol = 0;
        _currentFg = McduHidProtocol.McduColour.White;
        _currentBg = McduHidProtocol.McduColour.Black;
        _currentSmall = false;
        // NOTE: do NOT update _previousCells — forces diff to detect the clear
    }

    // ── Frame replace ─────────────────────────────────────────────────────────

    /// <summary>
    /// Copies cell contents from another buffer (for plugin frame submission).
    /// </summary>
    public void CopyFrom(McduScreenBuffer? frame)
    {
        // Self-copy is skipped. Only cells are copied, so cursor and current styles stay as they
        // were. The source buffer is read without taking its own lock.
        if (frame == null || ReferenceEquals(frame, this)) return;
        lock (_sync)
        {
            // Array.Copy walks both 14×24 arrays in row-major order, 336 elements.
            Array.Copy(frame._cells, _cells, _cells.Length);
        }
    }

    /// <summary>Clears all cells on a single row to blank spaces with default styling.</summary>
    public void ClearLine(int row)
    {
        // Out-of-range rows are ignored, unlike SetCell. The cursor does not move.
        if (row < 0 || row >= McduHidProtocol.SCREEN_ROWS) return;
        for (int c = 0; c < McduHidProtocol.SCREEN_COLS; c++)
            _cells[row, c] = McduCell.Empty;
    }

    // ── Diff ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Returns true when any cell differs from the last sent frame.
    /// </summary>
    public bool HasChanges()
    {
        lock (_sync)
        {
            // Set at construction and by Invalidate, and cleared only by MarkSent. While set, the
            // cell scan is skipped.
            if (_hasChanges) return true;
            for (int r = 0; r < McduHidProtocol.SCREEN_ROWS; r++)
                for (int c = 0; c < McduHidProtocol.SCREEN_COLS; c++)
                    if (!_cells[r, c].Equals(_previousCells[r, c])) return true;
            return false;
        }
    }

    /// <summary>Commits the sent frame to the previous-buffer comparison slot after a successful send.</summary>
    public void MarkSent()
    {
        lock (_sync)
        {
            // Falls back to _cells when MarkSent is called without a ToDisplayPackets call since
            // the last commit.
            Array.Copy(_hasSnapshot ? _sendSnapshot : _cells, _previousCells, _cells.Length);
            _hasSnapshot = false;
            _hasChanges = false;
        }
    }

    /// <summary>
    /// Forces full redraw on next send.
    /// </summary>
    public void Invalidate()
    {
        // Written without the lock. HasChanges returns true from here until the next MarkSent.
        _hasChanges = true;
    }


    // ── Display packet generation ────────────────────────────────────────────────

    /// <summary>
    /// Serialises the full 14×24 grid into 64-byte HID reports.
    /// Uses a snapshot to hold the lock for minimal time and reuses encoding buffers.
    /// </summary>
    public byte[][] ToDisplayPackets()
    {
        var packets = new List<byte[]>();
        lock (_sync)
        {
            // The lock covers only this copy. The encoding below reads the snapshot without it.
            Array.Copy(_cells, _sendSnapshot, _cells.Length);
            _hasSnapshot = true;
        }
        var packet = new byte[McduHidProtocol.PACKET_SIZE];
        // Each packet is the report ID plus 63 payload bytes.
        packet[0] = McduHidProtocol.DISPLAY_REPORT_ID;
        int idx = 1;

        for (int r = 0; r < McduHidProtocol.SCREEN_ROWS; r++)
        {
            for (int c = 0; c < McduHidProtocol.SCREEN_COLS; c++)
            {
                // Only the grid's first and last cells get the +1 and +2 style offsets.
                bool isFirst = r == 0 && c == 0;
                bool isLast = r == McduHidProtocol.SCREEN_ROWS - 1 && c == McduHidProtocol.SCREEN_COLS - 1;
                ref var cell = ref _sendSnapshot[r, c];
                var (style, charByte) = McduHidProtocol.EncodeCellStyle(
                    (int)cell.Foreground, (int)cell.Background, cell.IsSmall, isFirst, isLast);

                packet[idx++] = style;
                // The check follows every byte, so a cell may span two packets and no packet
                // exceeds 64 bytes.
                if (idx == McduHidProtocol.PACKET_SIZE) { packets.Add(packet); packet = new byte[McduHidProtocol.PACKET_SIZE]; packet[0] = McduHidProtocol.DISPLAY_REPORT_ID; idx = 1; }

                packet[idx++] = charByte;
                if (idx == McduHidProtocol.PACKET_SIZE) { packets.Add(packet); packet = new byte[McduHidProtocol.PACKET_SIZE]; packet[0] = McduHidProtocol.DISPLAY_REPORT_ID; idx = 1; }

                _encodeCharBuf[0] = cell.Character;
                // '\0' encodes as a single 0x00 byte, and a lone surrogate becomes the 3-byte
                // replacement character.
                int byteCount = Encoding.UTF8.GetBytes(_encodeCharBuf, 0, 1, _encodeUtf8Buf, 0);
                for (int i = 0; i < byteCount; i++)
                {
                    packet[idx++] = _encodeUtf8Buf[i];
                    if (idx == McduHidProtocol.PACKET_SIZE) { packets.Add(packet); packet = new byte[McduHidProtocol.PACKET_SIZE]; packet[0] = McduHidProtocol.DISPLAY_REPORT_ID; idx = 1; }
                }
            }
        }

        // A final partial packet is zero-padded and sent. When the data ends exactly on a packet
        // boundary, as the 1008-byte all-ASCII frame does, no extra packet is added.
        if (idx > 1)
        {
            for (int i = idx; i < McduHidProtocol.PACKET_SIZE; i++) packet[i] = 0x00;
            packets.Add(packet);
        }
        return packets.ToArray();
    }
}
