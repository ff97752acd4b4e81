/*
 * Declares the private option sets for date filtering, type filtering and export formats.
 */
using System.Windows;

namespace Lumen;

public partial class MainWindow : Window
{
    private enum DateFilter
    {
        Any,
        Week,
        Month,
        Year,
        Older,
    }

    private enum ExportFormat
    {
        Jpeg,
        Png,
        Tiff,
        Bmp,
    }

    private enum TypeFilter
    {
        All,
        Photos,
        Videos,
    }
}
