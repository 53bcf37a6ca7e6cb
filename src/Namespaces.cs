/*
 * Namespaces that files carried over from the port still import. Their types now all live in
 * FenneFen itself, so these stay empty and only keep those using directives valid.
 */
namespace FenneFen.Decorative { }
namespace FenneFen.Views { }
namespace FenneFen.Widgets { }
namespace FenneFen.UI { }
namespace FenneFen.Shared.Models { }
namespace FenneFen.Shell { }
namespace FenneFen.Update { }
namespace Axolotl { }
namespace AxolotlArt { }
