using System.Collections.Generic;
using System.Text.Json;

namespace FenneFen;

/// <summary>The exchange the pet replies to.</summary>
public sealed record ChatRequest(
    List<Dictionary<string, string>> History,
    IReadOnlyList<byte[]> Images);
