namespace FenneFen;

/// <summary>Catalog size.</summary>
public static class FishCatalog
{
    /// <summary>Total species in the book.</summary>
    public static int Count => FishSpecies.All.Length;
}
