namespace iCleaner.Models;

/// <summary>
/// Explicit values pin each category's number, so reordering members does not change it.
/// </summary>
public enum RuleCategory
{
    System = 0,
    CleanMgr = 1,
    Browsers = 2,
    Registry = 3
}
