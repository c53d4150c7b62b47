/*
 * Theme choices: light, dark, follow the system, and SmartAuto.
 */
namespace CalbeLor.LegacyMigrator.Theme;

public enum ThemePreference
{
    Light,
    Dark,
    System,
    SmartAuto,
}
