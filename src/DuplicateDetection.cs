using System.Collections.Generic;

namespace Lumen;

/// <summary>A photo with what is known about it for finding look-alikes.</summary>
public sealed record PhotoPrint(
	MediaFile File,
	ulong Hash,
	byte[]? Colors,
	double Sharpness,
	System.DateTime? Taken,
	long Pixels);

/// <summary>Photos that look alike.</summary>
public sealed record DuplicateGroup(List<PhotoPrint> Photos, System.TimeSpan Spread);
