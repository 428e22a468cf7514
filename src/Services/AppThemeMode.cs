using System.Windows;
using System.Windows.Media.Effects;

namespace JALDERO.PdfDirekt.Services;

public enum AppThemeMode
{
    System,
    Light,
    Dark,
}
