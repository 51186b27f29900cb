// Namespaces that Export.cs and Importer.cs name in their using lines and that hold nothing they use.
namespace Quaretix.InShop.Misc.ExceptionHelper { }
namespace Quaretix.InShop.Misc.Helpers { }
namespace Quaretix.InShop.Utils { }
