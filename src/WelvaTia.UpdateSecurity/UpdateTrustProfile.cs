/*
 * Declares the two update trust profiles, Staging and Production.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WelvaTia.UpdateSecurity;

public enum UpdateTrustProfile
{
    /// <summary>
    /// Declared first, so zero and the default value.
    /// </summary>
    Staging,
    Production
}
