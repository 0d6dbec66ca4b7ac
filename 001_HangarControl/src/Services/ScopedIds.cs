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
    }
}
