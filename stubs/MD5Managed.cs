// Stand-in for MD5Managed, the outside source file the SDK used where the phone had no MD5
// (TORDEVAN.GetHdid): it hands on to .NET's MD5.
namespace System.Security.Cryptography
{
    internal sealed class MD5Managed
    {
        public byte[] ComputeHash(byte[] buffer)
        {
            return MD5.HashData(buffer);
        }
    }
}
