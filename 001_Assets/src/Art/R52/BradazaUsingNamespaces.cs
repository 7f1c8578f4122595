// Namespaces that files import (using) but that hold no type yet; declared empty so the usings resolve.
// Bradaza.Environment is not declared: it would hide System.Environment inside every Bradaza.* namespace.
namespace Bradaza.Character { }
namespace Bradaza.Systems { }
namespace Bradaza.Campaign { }
namespace Bradaza.FX.R40 { }
namespace Bradaza.Art.R52 { }
