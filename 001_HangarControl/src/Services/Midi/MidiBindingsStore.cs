/*
 * Stores each profile's MIDI input selection and bindings as indented camelCase JSON in a
 * midi.json file inside that profile's folder. Load turns a missing file into an empty state, and
 * turns a failed read into an empty state flagged ReadFailed. Save refuses a flagged state, so the
 * unreadable file stays on disk untouched. DuplicateToProfile loads one profile and saves a copy
 * of it under another.
 */
using System.IO;
using System.Text.Json;

namespace HangarControl.Services.Midi
{
    public sealed class MidiBindingsStore
    {
        /// <summary>
        /// Load and Save share these options, so the property names that are read match the names
        /// that are written.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        public sealed record MidiBinding(string Token, string EventName, int? Param);
        /// <summary>
        /// JsonIgnore keeps ReadFailed out of the file, so the flag exists only in memory.
        /// </summary>
        public sealed record State(List<string> EnabledInputs, List<MidiBinding> Bindings)
        {
            // Set when Load could not read the file; such a state is never written back.
            [System.Text.Json.Serialization.JsonIgnore]
            internal bool ReadFailed { get; init; }
        }

        private static string ProfileDir(Guid profileId) => StoragePaths.GetProfileFolder(profileId);
        private static string FilePath(Guid profileId) => Path.Combine(ProfileDir(profileId), "midi.json");

        public State Load(Guid profileId)
        {
            try
            {
                var p = FilePath(profileId);
                // A missing file is treated as normal first use, so this state is not flagged and
                // can be saved.
                if (!File.Exists(p)) return new State(new(), new());
                var bytes = File.ReadAllBytes(p);
                // A corrupt or unreadable file gives empty state, marked so Save leaves the file alone.
                return JsonSerializer.Deserialize<State>(bytes, Json) ?? new State(new(), new());
            }
            catch
            {
                return new State(new(), new()) { ReadFailed = true };
            }
        }

        public void Save(Guid profileId, State state)
        {
            // Throwing here keeps an empty in-memory state from overwriting a file that exists but
            // could not be read.
            if (state.ReadFailed)
                throw new IOException("The existing midi.json could not be read, so it was left unchanged.");
            var p = FilePath(profileId);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(state, Json);
            File.WriteAllBytes(p, bytes);
        }

        public void DuplicateToProfile(Guid sourceProfileId, Guid targetProfileId)
        {
            var src = Load(sourceProfileId);
            // Fresh lists and binding records are built, so the target's state shares no list
            // instances with the source's.
            var dst = new State(
                EnabledInputs: new List<string>(src.EnabledInputs),
                Bindings: src.Bindings.Select(b => new MidiBinding(b.Token, b.EventName, b.Param)).ToList()
            );
            Save(targetProfileId, dst);
        }
    }
}
