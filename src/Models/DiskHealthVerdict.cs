/*
 * Four disk health outcomes with fixed numeric values 0 to 3.
 */
namespace iCleaner.Models;

public enum DiskHealthVerdict
{
    Healthy = 0,
    Warning = 1,
    Critical = 2,
    Unknown = 3
}
