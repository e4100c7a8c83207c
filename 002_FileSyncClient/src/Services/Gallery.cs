namespace FileSyncClient.Services.Gallery { } // FaceScanner imports it for PhotoStore and Thumbnails, which stand in FileSyncClient.Services
