/*
 * Stands in for a HidSharp device so panel drivers can run without hardware. Writes and feature
 * sets are copied into the public Written and Features lists, each under its own lock. Reads block
 * on the Input queue until a test adds a report. Disposing the stream completes that queue, so a
 * blocked reader ends with an IOException. Setting FailWrites makes every Write throw, as an
 * unplugged panel would.
 */
using System.Collections.Concurrent;
using HidSharp;

namespace Suite.Tests.HangarControl.Panels;

/// <summary>
/// A HID panel on loopback: records every output and feature report written to it and hands out
/// queued input reports to readers (a read waits until one is queued or the stream closes).
/// </summary>
internal sealed class LoopbackHid : HidDevice
{
    public readonly List<byte[]> Written = new();
    public readonly List<byte[]> Features = new();
    public readonly BlockingCollection<byte[]> Input = new();
    public bool FailWrites;

    public override int GetMaxInputReportLength() => 65;
    public override int GetMaxOutputReportLength() => 64;
    public override int GetMaxFeatureReportLength() => 65;
    public override int ProductID => 0;
    public override int VendorID => 0;
    public override int ReleaseNumberBcd => 0;
    public override string DevicePath => "loopback";
    public override string GetFileSystemName() => "loopback";
    public override string GetFriendlyName() => "loopback";
    protected override DeviceStream OpenDeviceDirectly(OpenConfiguration c) => new Stream(this);

    public HidStream Open() => TryOpen(out var s) ? s : throw new InvalidOperationException();

    private sealed class Stream(LoopbackHid hid) : HidStream(hid)
    {
        public override void GetFeature(byte[] buffer, int offset, int count) { }
        public override void SetFeature(byte[] buffer, int offset, int count) { lock (hid.Features) hid.Features.Add(buffer[offset..(offset + count)]); }
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (hid.FailWrites) throw new IOException("unplugged");
            // The range slice copies just the written bytes, so a driver that reuses its buffer
            // cannot alter a packet already recorded.
            lock (hid.Written) hid.Written.Add(buffer[offset..(offset + count)]);
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                var r = hid.Input.Take();
                // A report longer than the caller's buffer is cut to count bytes when it is
                // copied.
                Array.Copy(r, 0, buffer, offset, Math.Min(count, r.Length));
                return r.Length;
            }
            catch (InvalidOperationException) { throw new IOException("closed"); }
        }
        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }
        /// <summary>
        /// Completing the queue before the base dispose releases any thread blocked in Take inside
        /// Read.
        /// </summary>
        protected override void Dispose(bool disposing) { hid.Input.CompleteAdding(); base.Dispose(disposing); }
    }
}
