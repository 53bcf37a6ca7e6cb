/*
 * Names two guide paths, Presets and Catalog, as a plain enum.
 */
namespace FenneFen;

public enum GuidePath
{
    Presets,

    Catalog,
}
