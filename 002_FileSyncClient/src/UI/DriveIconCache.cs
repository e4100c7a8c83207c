using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace FileSyncClient.UI;

/// <summary>
/// Pictures decoded for list rows, kept by file and width, so a list built again shows the
/// pictures it already decoded instead of reading and decoding each file again.
/// </summary>
public static class DriveIconCache
{
    // Bounded, so a long scroll through many pictures cannot hold them all: past the limit it starts over.
    private const int Limit = 200;
    private static readonly Dictionary<(string Path, int Width), ImageSource> _decoded = new();

    /// <summary>The picture at <paramref name="path"/>, decoded at <paramref name="width"/> pixels wide. Throws when the file cannot be read or decoded.</summary>
    public static ImageSource Decode(string path, int width)
    {
        lock (_decoded)
            if (_decoded.TryGetValue((path, width), out var known)) return known;
        var image = new BitmapImage { DecodePixelWidth = width };
        using (var stream = File.OpenRead(path))
            image.SetSource(stream.AsRandomAccessStream());
        lock (_decoded)
        {
            if (_decoded.Count >= Limit) _decoded.Clear();
            _decoded[(path, width)] = image;
        }
        return image;
    }
}
