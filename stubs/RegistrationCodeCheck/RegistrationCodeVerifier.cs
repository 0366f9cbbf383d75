// Stand-in for the vendor's registration-code check, which is not part of this code. It refuses
// every code, so the trial stays in force; no key is made or accepted here.
namespace Torrerio.Arsip.Licensing;

public static class RegistrationCodeVerifier
{
    /// <summary>True when <paramref name="code"/> is a valid registration code for the machine.</summary>
    public static bool IsValid(string machineId, string code) => false;
}
