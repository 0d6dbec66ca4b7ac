/*
 * Keeps each profile's device list as indented JSON in devices.json inside that profile's storage
 * folder. Load gives an empty list if the file is missing or any read or parse error occurs; Save
 * filters and orders the list before writing, so a later Load returns only active devices, one per
 * Id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace HangarControl.Services
{
    public sealed class DeviceStore
    {
        public record DeviceDto(
        Guid Id,
        string DisplayName,
        string FriendlyName,
        bool IsActive,
        int? VendorId = null,
        int? ProductId = null);

        private static string DevicesFile(Guid profileId)
        {
            return Path.Combine(StoragePaths.GetProfileFolder(profileId), "devices.json");
        }

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        public IReadOnlyList<DeviceDto> Load(Guid profileId)
        {
            var file = DevicesFile(profileId);
            if (!File.Exists(file)) return Array.Empty<DeviceDto>();

            try
            {
                var json = File.ReadAllText(file);
                // A file holding the JSON literal null deserializes to null, which falls back to
                // an empty list.
                return JsonSerializer.Deserialize<List<DeviceDto>>(json, JsonOptions) ?? new();
            }
            catch
            {
                return Array.Empty<DeviceDto>();
            }
        }

        private static void SafeWriteAllText(string path, string contents)
        {
            AtomicFile.WriteAllText(path, contents);
        }

        /// <summary>
        /// When active entries share an Id, the later one in the input wins; a null DisplayName
        /// sorts by FriendlyName, and equal names fall back to Id order.
        /// </summary>
        public void Save(Guid profileId, IEnumerable<DeviceDto> devices)
        {
            // Canonicalize: drop inactive, dedupe by Id, sort by display name
            var canonical = (devices ?? Enumerable.Empty<DeviceDto>())
                .Where(d => d.IsActive)
                .GroupBy(d => d.Id)
                .Select(g => g.Last()) // collapse duplicates
                .OrderBy(d => d.DisplayName ?? d.FriendlyName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(d => d.Id)
                .ToList();

            var file = DevicesFile(profileId);
            // Creates the profile folder first so the write does not fail when that folder does
            // not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);

            var json = JsonSerializer.Serialize(canonical, JsonOptions);
            SafeWriteAllText(file, json);
        }
    }
}
