using System.Collections.Generic;

namespace FenneFen;

// One piece of recognized text.
// MinX is the left edge of its bounding box, which lets us order pieces from left to right.
// Candidates holds the text variants for this piece.
public sealed record TextObservation(double MinX, IReadOnlyList<string> Candidates);
