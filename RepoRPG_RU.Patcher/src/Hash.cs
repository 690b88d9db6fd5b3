namespace RepoRPG_RU
{
    internal static class Hash
    {
        /// <summary>
        /// This is the 64-bit FNV offset basis. Passing the previous result back in chains several
        /// inputs.
        /// </summary>
        public const ulong Seed = 14695981039346656037UL;

        public static ulong Fnv(ulong h, byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                h ^= data[i];
                // This is FNV-1a: xor the byte first, then multiply by the prime.
                h *= 1099511628211UL;
            }
            // Mix the length in, so an empty input still changes the hash and consecutive
            // inputs cannot run into one another.
            h ^= (ulong)data.Length;
            h *= 1099511628211UL;
            return h;
        }

        public static ulong Fnv(ulong h, string s)
        {
            // Null hashes the same as an empty string.
            return Fnv(h, System.Text.Encoding.UTF8.GetBytes(s ?? ""));
        }
    }
}
