/*
 * Maps a signing key id to the built-in RSA public key for update records. Only one id is known,
 * and an empty id falls back to it. TryGet returns the base64 modulus and exponent that
 * RsaVerify.VerifySha256 later imports. TryGet and ProductionKeyAvailable both treat an empty
 * modulus as no key, so the update channel is disabled instead of checking against nothing.
 */
using System;

namespace DllFix.Core
{
    public static class ReleaseKeys
    {
        public const string ProductionKid = "ds1";

        public const string Ds1ModulusB64 = "sR0bLX3B5Je+qGrrsnmSWTpYR5+XCYx46C/L/oswwACPtqjH8fRYzDZOdj8Dx11oKEPJdgeNzPMXd1Y4DD5dB7efhfvKhjijt0K5szV9+Bf34pbVbRw4MQ+dFU2Uus3eptbIQB7Mx4tV8au8rtuQEAsgGTtz0K09OnC4T2/eIDnLRaqw59L9rgsenqL9NqF3gPTtfF6vy63/bhU+ji8cBWcHJQNSBCZ2kXWTBuygBcG1MKhmW9j3bZp8qBYgL8YWeI4a8pdibQPjas9P0quQ7/aNwzSicyUZQlEDlURFWQIlqyES1FE0fHZxXRuBos42yb0WAEEGoQjaR4htUeY8aInAVAZtXZe8/HrQl1+/ZdWZwzuwMIwdjxbROZTOtGE2GKQOvJBZYfeZqrZ3HpT2lTGSC+MHkEfw38jShjcW0OLyWXEue4/43oXRmpJic5+EL+DfI0P5403JFc1hqKXePwvHZZ64i3Vcid9n4JaWDEu/75a4bHM8oJUhd1wVa1XN";

        public const string Ds1ExponentB64 = "AQAB";

        public static bool IsProductionKid(string kid)
        {
            // The comparison is ordinal, so "DS1" or " ds1" is rejected, and a null kid returns
            // false.
            return string.Equals(kid, ProductionKid, StringComparison.Ordinal);
        }

        public static string[] KnownKids()
        {
            return new[] { ProductionKid };
        }

        public static bool TryGet(string kid, out string modulusB64, out string exponentB64)
        {
            modulusB64 = null;
            exponentB64 = null;
            // A null or empty kid means the production key, the same default that
            // UpdateTrust.Verify applies before calling here.
            if (string.IsNullOrEmpty(kid)) kid = ProductionKid;
            if (!IsProductionKid(kid)) return false;
            if (string.Equals(kid, ProductionKid, StringComparison.Ordinal))
            {
                // An empty built-in modulus makes this report no key even though the id was
                // recognised.
                if (string.IsNullOrEmpty(Ds1ModulusB64)) return false;
                modulusB64 = Ds1ModulusB64;
                exponentB64 = Ds1ExponentB64;
                return true;
            }
            return false;
        }

        public static bool ProductionKeyAvailable
        {
            get { return !string.IsNullOrEmpty(Ds1ModulusB64); }
        }
    }
}
