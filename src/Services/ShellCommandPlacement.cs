/*
 * Two placement choices; Direct is zero, so it is the default.
 */
namespace JALDERO.PdfDirekt.Services;

public enum ShellCommandPlacement
{
    Direct,
    Submenu,
}
