// Namespaces the first-commit files import that hold nothing they use.
namespace FileSyncClient.Core { }
namespace FileSyncClient.Services.Discovery { }
namespace FileSyncClient.Services.Scan { }
namespace FileSyncClient.Services.Transfer { }
namespace FileSyncClient.Services.Gallery { } // FaceScanner imports it for PhotoStore and Thumbnails, which stand in FileSyncClient.Services
