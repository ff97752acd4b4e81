namespace Lumen;

/// <summary>Ordering of the file list.</summary>
public enum SortMode { Name, DateNewest }
