// Stand-in for the Steam client API (Facepunch.Steamworks style): SteamId, a 64-bit Steam account or lobby id.
using System;

namespace Steamworks
{
    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;

        public SteamId(ulong value) { Value = value; }

        /// <summary>An id that names something (not 0).</summary>
        public bool IsValid => Value != 0;

        public static implicit operator SteamId(ulong value) => new SteamId(value);

        public bool Equals(SteamId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SteamId other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(SteamId a, SteamId b) => a.Value == b.Value;
        public static bool operator !=(SteamId a, SteamId b) => a.Value != b.Value;

        public override string ToString() => Value.ToString();
    }
}
