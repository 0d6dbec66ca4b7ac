using System;

namespace HangarControl.Services
{
    internal static class ScopedIds
    {
        // Stable salt so the same (profileId, deviceId) yields the same scoped id every time.
        private static readonly byte[] Salt = new byte[]
        {
        0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00, // placeholder
        0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00  // placeholder
        };

        /// <summary>
        /// Deterministic composite id: (profile, device) -> stable Guid.
        /// This is NOT cryptographic; it's an ID scheme.
        /// </summary>
        public static Guid ForDevice(Guid profileId, Guid deviceId)
        {
            // The two bytes from the same index are combined, so the result is the same for every
            // run and every machine.
            var p = profileId.ToByteArray();
            var d = deviceId.ToByteArray();

            // XOR profile with device, then XOR with salt
            for (int i = 0; i < 16; i++)
                p[i] ^= (byte)(d[i] ^ Salt[i]);

            return new Guid(p);
        }

        /// <summary>
        /// A device known by its binding key (a Guid in text, or a name) instead of a Guid: the key
        /// is turned into a stable Guid first, so the same key always gives the same scoped id.
        /// </summary>
        public static Guid ForDevice(Guid profileId, string deviceKey)
        {
            if (Guid.TryParse(deviceKey, out var g)) return ForDevice(profileId, g);
            var hash = System.Security.Cryptography.MD5.HashData(
                System.Text.Encoding.UTF8.GetBytes((deviceKey ?? "").Trim().ToUpperInvariant()));
            return ForDevice(profileId, new Guid(hash));
        }

        /// <summary>The scoped id of a device layer: the base (device) scope combined with the layer id.</summary>
        public static Guid ForLayer(Guid baseScopedId, Guid layerId) => Combine(baseScopedId, layerId);

        /// <summary>
        /// Moves a scoped id made for one profile to another profile: profile A's part is taken out
        /// and profile B's put in, so Rebase(ForDevice(a, d), a, b) == ForDevice(b, d).
        /// </summary>
        public static Guid Rebase(Guid scopedId, Guid fromProfileId, Guid toProfileId) =>
            Combine(Combine(scopedId, fromProfileId), toProfileId);

        private static Guid Combine(Guid a, Guid b)
        {
            var x = a.ToByteArray();
            var y = b.ToByteArray();
            for (int i = 0; i < 16; i++) x[i] ^= y[i];
            return new Guid(x);
        }
    }
}
