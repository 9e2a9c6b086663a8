// The Evvevik.* names used by App, the older pages, FeedItem and LinkFinder, and the Rds.* names used by the
// storage, view-model and Google Reader code, are one and the same utility library. It is written once, under
// Rds.*; the aliases below give it the Evvevik names as well, so every EvvevikDebug line lands in the same
// debug buffer as the RdsDebug lines.
global using EvvevikDebug = Rds.Diagnostics.RdsDebug;
global using Parsing = Rds.Utilities.Parsing;
global using Tombstone = Rds.Utilities.Controls.Tombstone;
global using ResourceFinder = Rds.Utilities.ResourceFinder;

// Namespaces the code imports that hold no type of their own.
namespace Evvevik.Diagnostics { }
namespace Evvevik.Utilities { }
namespace Evvevik.Utilities.Controls { }
namespace Evvevik.Utilities.Compat { }
namespace Evvevik.Syndication { }
namespace Evvevik.Net { }
namespace Evvevik.IO.Isolated { }
namespace Evvevik.IO.Compression { }
namespace BrarotecRSS.Common { }
namespace BrarotecRSS.UI.Data { }
namespace BrarotecRSS.Database { }
