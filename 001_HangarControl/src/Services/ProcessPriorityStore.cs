/*
 * Keeps the whole list of process priority rules as one JSON array with enum values written as
 * names, loaded and saved in one piece, so the list order on disk is the order callers get back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using HangarControl.Diagnostics.Services;
using HangarControl.Models;

namespace HangarControl.Services
{
    /// <summary>
    /// Process priority rules in %AppData%\HangarControl\process-priority.json, in match order.
    /// </summary>
    public sealed class ProcessPriorityStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl", "process-priority.json");

        public List<ProcessPriorityRule> LoadAll()
        {
            try
            {
                // A missing file and a JSON null both give an empty list; a read or parse failure
                // is only traced and also gives an empty list, so callers cannot tell these cases
                // apart.
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<List<ProcessPriorityRule>>(File.ReadAllText(FilePath), JsonOptions) ?? new();
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(ProcessPriorityStore), $"Could not read process priority rules: {ex.Message}");
            }
            return new List<ProcessPriorityRule>();
        }

        public void SaveAll(List<ProcessPriorityRule> rules)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing to a temporary file and then moving it over the old one keeps a half-written
            // file from replacing good rules; exceptions here are not caught.
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(rules, JsonOptions));
            File.Move(temp, FilePath, true);
        }
    }
}
