/*
 * Three severity levels; Critical comes first, with value zero.
 */
namespace CertGuard.Core.Services
{
    public enum HealthSeverity { Critical, Warning, Info }
}
