/*
 * Theme choices; System is zero, so default(AppThemeMode) is System.
 */
namespace JALDERO.PdfDirekt.Services;

public enum AppThemeMode
{
    System,
    Light,
    Dark,
}
