// Namespaces that some files still import but that hold no type any more; declared here so those
// usings resolve.
namespace SybeTix.Services.AccountLinking { }
namespace SybeTix.Services.ApiServices { }
namespace SybeTix.Services.AppCatalog { }
namespace SybeTix.Services.Computer { }
namespace SybeTix.Services.DiskInspection { }
namespace SybeTix.Services.Installed.Epic { }
namespace SybeTix.Services.Integrations { }
namespace SybeTix.Services.StoreAccounts.Games { }
namespace SybeTix.Luces { }
namespace SybeTix.OneClickSetup { }
