// Stand-in for the NuGet package System.Data.HashFunction.MurmurHash, which the registry here
// does not serve (restore says NU1101). It holds only the members that DianaRestClient calls:
// MurmurHash3Factory.Instance.Create().ComputeHash(Stream). The hash is MurmurHash3 32-bit with
// seed 0, computed by HashDepot, taken as little-endian bytes and wrapped in the HashValue of
// System.Data.HashFunction.Core, so that AsBase64String() gives the client's file hash.
using System.Data.HashFunction.Core.Utilities;
using System.IO;

namespace System.Data.HashFunction.MurmurHash
{
    public class MurmurHash3Factory
    {
        public static MurmurHash3Factory Instance { get; } = new MurmurHash3Factory();

        /// <summary>
        /// Takes no config, unlike the package's factory, which also has
        /// Create(IMurmurHash3Config).
        /// </summary>
        public MurmurHash3 Create()
        {
            return new MurmurHash3();
        }
    }

    public class MurmurHash3
    {
        public IHashValue ComputeHash(Stream data)
        {
            uint hash = HashDepot.MurmurHash3.Hash32(data, 0);
            return new HashValue(new[] { (byte)hash, (byte)(hash >> 8), (byte)(hash >> 16), (byte)(hash >> 24) }, 32);
        }
    }
}
