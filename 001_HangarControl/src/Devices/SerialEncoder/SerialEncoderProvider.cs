/*
 * Exposes the serial encoders configured in a SerialEncoderStore as input-only devices. Enumerate
 * lists a descriptor for each stored entry whose port is present, with an id of the form
 * serial_encoder:<entryId>. OpenInput reverses that id to look up the entry, marks it used and
 * creates a SerialEncoderDevice, which does not read until its Start is called. Output and duplex
 * opening always return null.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Devices.SerialEncoder
{
    public sealed class SerialEncoderProvider : IDeviceProvider
    {
        private static readonly ILogService _log = App.Logger;
        private const string MODULE_ID = "SerialEncoderProvider";

        private readonly SerialEncoderStore _store;

        public string ProviderName => "SerialEncoder";

        public SerialEncoderProvider()
        {
            _store = new SerialEncoderStore();
        }

        /// <summary>
        /// Availability depends only on whether any entries are configured, not on whether their
        /// ports exist.
        /// </summary>
        public bool IsAvailable => _store.GetAll().Count > 0;

        /// <summary>
        /// OpenInput strips this same prefix, so the two must stay in step.
        /// </summary>
        public static string DescriptorIdFor(string entryId) => $"serial_encoder:{entryId}";

        public IEnumerable<DeviceDescriptor> Enumerate()
        {
            var list = new List<DeviceDescriptor>();
            // Port names are compared case-insensitively, so "com3" matches "COM3". Entries on
            // missing ports are left out. Where a port is a device file (not Windows), the port
            // list names only some kinds of serial device, so an existing device file counts too.
            var availablePorts = new HashSet<string>(SerialPort.GetPortNames(), StringComparer.OrdinalIgnoreCase);

            foreach (var entry in _store.GetAll())
            {
                if (availablePorts.Contains(entry.ComPort) || (!OperatingSystem.IsWindows() && System.IO.File.Exists(entry.ComPort)))
                {
                    var descriptor = new DeviceDescriptor(
                        ProviderName,
                        DescriptorIdFor(entry.Id),
                        $"{entry.Name} ({entry.ComPort})",
                        DeviceCapabilities.Input);
                    list.Add(descriptor);
                    _log?.LogVerbose(MODULE_ID, "SEP-001", $"Enumerated serial encoder: {entry.Name} on {entry.ComPort}");
                }
                else
                {
                    _log?.LogVerbose(MODULE_ID, "SEP-002", $"Serial encoder {entry.Name} skipped - {entry.ComPort} not available");
                }
            }

            return list;
        }

        public IInputDevice? OpenInput(DeviceDescriptor descriptor)
        {
            try
            {
                // Descriptors from other providers are rejected. The provider check ignores case,
                // but the id prefix check below is case-sensitive.
                if (!descriptor.Provider.Equals(ProviderName, StringComparison.OrdinalIgnoreCase)) return null;

                string prefix = "serial_encoder:";
                if (!descriptor.Id.StartsWith(prefix)) return null;
                // For example, serial_encoder:abc yields the entry id abc.
                string entryId = descriptor.Id.Substring(prefix.Length);

                var config = _store.GetById(entryId);
                if (config == null)
                {
                    _log?.LogWarning(MODULE_ID, "SEP-010", $"Serial encoder not found: {entryId}");
                    return null;
                }

                // The entry is marked used only once it is found, and no port is opened here.
                _store.MarkUsed(entryId);
                return new SerialEncoderDevice(descriptor, config);
            }
            catch (Exception ex)
            {
                // Any failure returns null rather than throwing, so callers must test for null.
                _log?.LogError(MODULE_ID, "SEP-011", "Failed to open serial encoder", ex);
                return null;
            }
        }

        public IOutputDevice? OpenOutput(DeviceDescriptor descriptor) => null;

        public IDuplexDevice? OpenDuplex(DeviceDescriptor descriptor) => null;

        public static string[] GetAvailableComPorts()
        {
            try
            {
                // An error while listing ports yields an empty array instead of an exception.
                return SerialPort.GetPortNames();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Returns the same store instance that Enumerate and OpenInput read from.
        /// </summary>
        public SerialEncoderStore GetStore() => _store;
    }
}
