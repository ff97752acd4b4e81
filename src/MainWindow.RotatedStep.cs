namespace Lumen;

public partial class MainWindow
{
    /// <summary>Undo step for a rotated file</summary>
    private sealed partial record RotatedStep : UndoStep;
}
