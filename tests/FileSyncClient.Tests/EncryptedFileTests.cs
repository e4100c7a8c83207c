/*
 * Checks EncryptedFile and FileCrypto together. EncryptInPlace rewrites a plain file with an owner
 * number in its header, and ReadableLength maps the stored size back to the plain size. Open asks
 * a callback for the owner's key and returns a stream of the plain bytes. A wrong or null key
 * fails in Open itself, while a damaged or cut-off body fails only once the stream is read.
 */
using System.Security.Cryptography;
using FileSyncClient.Services;
using Xunit;

namespace FileSyncClient.Tests;

public class EncryptedFileTests
{
    [Fact]
    public void EncryptInPlaceThenOpenReadsTheSameBytes()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "photo.jpg");
        // 150 000 bytes fill two full 65 536-byte chunks and part of a third, so reading must
        // cross chunk boundaries.
        var content = RandomNumberGenerator.GetBytes(150_000);
        File.WriteAllBytes(path, content);
        var key = RandomNumberGenerator.GetBytes(32);

        EncryptedFile.EncryptInPlace(path, key, 42);

        Assert.True(FileCrypto.IsEncrypted(path));
        Assert.Equal(42, FileCrypto.ReadInfo(path)?.Owner);
        Assert.Equal(content.Length, EncryptedFile.ReadableLength(path, new FileInfo(path).Length));
        long? asked = null;
        using (var s = EncryptedFile.Open(path, owner => { asked = owner; return key; }))
        {
            var back = new MemoryStream();
            s.CopyTo(back);
            Assert.Equal(content, back.ToArray());
        }
        Assert.Equal(42, asked);
    }

    [Fact]
    public void WrongOrMissingKeyAndDamageFailAsCallersExpect()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "note.txt");
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(70_000));
        var key = RandomNumberGenerator.GetBytes(32);
        EncryptedFile.EncryptInPlace(path, key, 7);

        Assert.ThrowsAny<CryptographicException>(() => EncryptedFile.Open(path, _ => RandomNumberGenerator.GetBytes(32)));
        Assert.ThrowsAny<CryptographicException>(() => EncryptedFile.Open(path, _ => null));

        var bytes = File.ReadAllBytes(path);
        // Byte 100 lies past the 40-byte header, inside the first chunk's ciphertext, so Open with
        // the right key still succeeds and the failure comes while copying.
        bytes[100] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => EncryptedFile.Open(path, _ => key).CopyTo(Stream.Null));
        // Cut off after the first chunk: no chunk is marked last any more.
        File.WriteAllBytes(path, bytes[..(40 + 65536 + 16)]);
        Assert.Throws<InvalidDataException>(() => EncryptedFile.Open(path, _ => key).CopyTo(Stream.Null));
    }
}
