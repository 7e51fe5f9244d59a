using System;

namespace TortaNex.Crypto
{
    // Issue D (#5) writes this class.
    public static class Compile
    {
        public static bool AuthenticateSecretKey(string key, bool longKey) => throw new NotImplementedException("issue D");
        public static string GenRandString(int length) => throw new NotImplementedException("issue D");
        public static string GenUniqueID() => throw new NotImplementedException("issue D");
    }
}
