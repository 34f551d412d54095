/*
 * Whether Windows accepts SHA-2 driver signatures, as the environment scan found it.
 */
namespace Beltelio.Core
{
    public enum Sha2Support
    {
        Unknown = 0,
        Present,
        Missing
    }
}
