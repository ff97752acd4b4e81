using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Lumen;

/// <summary>Output codec for batch conversion.</summary>
public enum BatchFormat { Jpeg, Png }

/// <summary>Output file naming for batch conversion.</summary>
public enum RenameStyle { DateTaken, DateNumber, NameNumber }
