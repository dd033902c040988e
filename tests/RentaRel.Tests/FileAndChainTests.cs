/*
 * Exercises the file helpers (atomic writes, copy, move, rename over an existing file, content
 * comparison), the certificate chain helpers and the Result error factories. Each test instance
 * gets its own temporary directory, which Dispose deletes with everything in it; PathOf writes a
 * file only when contents are given and never creates folders.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RentaRel.Signotaur.Common;
using RentaRel.Signotaur.Common.Utils;

namespace RentaRel.Tests;

public class FileAndChainTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so no two tests share this directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fileutils").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string PathOf(string name, string? contents = null)
    {
        var path = Path.Combine(_dir, name);
        if (contents != null)
            File.WriteAllText(path, contents);
        return path;
    }

    [Fact]
    public void AtomicWritesReplaceTheTarget()
    {
        // The sub/dir folders do not exist yet; the first overwrite is expected to create them.
        var target = PathOf("sub/dir/settings.json");

        FileUtils.WriteFileAtomicOverwrite(target, "one", Encoding.UTF8);
        FileUtils.WriteFileAtomicOverwrite(target, "two"u8.ToArray());
        Assert.Equal("two", File.ReadAllText(target));
        FileUtils.WriteFileAtomically(target, "three"u8.ToArray());
        Assert.True(FileUtils.TryWriteFileAtomically(target, "four"u8.ToArray()).IsSuccess);

        Assert.Equal("four", File.ReadAllText(target));
        // After four writes only the target remains, so the atomic writes leave no temporary file
        // behind.
        Assert.Equal(["settings.json"], Directory.GetFiles(Path.GetDirectoryName(target)!).Select(Path.GetFileName));
        // Unlike the overwrite variant, the Try variant reports failure when the folders are
        // missing.
        Assert.False(FileUtils.TryWriteFileAtomically(PathOf("missing/dir/file"), [1]).IsSuccess);
    }

    [Fact]
    public void SafeCopyFileReplacesAndDropsTheBackup()
    {
        var source = PathOf("new.txt", "new");
        var destination = PathOf("current.txt", "old");

        // The destination exists, so copying without overwrite fails; the default overwrites,
        // keeps the source and leaves no .bak file.
        Assert.False(FileUtils.SafeCopyFile(source, destination, overwrite: false).IsSuccess);
        Assert.True(FileUtils.SafeCopyFile(source, destination).IsSuccess);

        Assert.Equal("new", File.ReadAllText(destination));
        Assert.True(File.Exists(source));
        Assert.False(File.Exists(destination + ".bak"));
        Assert.Equal("Source file does not exist", FileUtils.SafeCopyFile(PathOf("none.txt"), destination).ErrorMessage);
    }

    [Fact]
    public void SafeMoveFileRefusesToOverwriteUnlessAsked()
    {
        var source = PathOf("a.txt", "a");
        var destination = PathOf("b.txt", "b");

        Assert.Equal($"Destination already exists: {destination}", FileUtils.SafeMoveFile(source, destination).ErrorMessage);
        Assert.True(FileUtils.SafeMoveFile(source, destination, overwrite: true).IsSuccess);
        Assert.Equal("a", File.ReadAllText(destination));
        Assert.True(FileUtils.SafeMoveFile(source, PathOf("c.txt")).IsSuccess);
    }

    [Fact]
    public void TryRenameFileOverAnExistingFile()
    {
        var source = PathOf("upload.tmp", "fresh");
        var existing = PathOf("target/app.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(existing)!);
        File.WriteAllText(existing, "stale");

        // Without overwriteExisting the rename is refused, with the reason in the last out
        // parameter.
        Assert.False(FileUtils.TryRenameFile(source, Path.GetDirectoryName(existing)!, "app.dll", out _, out var refused));
        Assert.StartsWith("Destination file already exists", refused);
        Assert.True(FileUtils.TryRenameFile(source, Path.GetDirectoryName(existing)!, "app.dll", out var destination, out var error, overwriteExisting: true), error);

        Assert.Equal(existing, destination);
        Assert.Equal("fresh", File.ReadAllText(existing));
        Assert.False(File.Exists(source));

        // tmpfs is another volume than the temp folder, so the in-place replace cannot be used.
        var onOtherVolume = Path.Combine("/dev/shm", Path.GetRandomFileName());
        File.WriteAllText(onOtherVolume, "from tmpfs");
        Assert.True(FileUtils.TryRenameFile(onOtherVolume, Path.GetDirectoryName(existing)!, "app.dll", out _, out error, overwriteExisting: true), error);
        Assert.Equal("from tmpfs", File.ReadAllText(existing));
        Assert.False(File.Exists(onOtherVolume));
        // The cross-volume path also leaves only app.dll behind; it needs /dev/shm, so it runs
        // only where that tmpfs exists.
        Assert.Equal(["app.dll"], Directory.GetFiles(Path.GetDirectoryName(existing)!).Select(Path.GetFileName));
    }

    [Fact]
    public void AreFilesIdenticalComparesContent()
    {
        var a = new FileInfo(PathOf("a", "same text"));
        var b = new FileInfo(PathOf("b", "same text"));
        // Differs from a only in the case of the last letter, so the comparison is case-sensitive;
        // d differs in length.
        var c = new FileInfo(PathOf("c", "same texT"));

        Assert.True(FileUtils.AreFilesIdentical(a, b));
        Assert.False(FileUtils.AreFilesIdentical(a, c));
        Assert.False(FileUtils.AreFilesIdentical(a, new FileInfo(PathOf("d", "short"))));
    }

    [Fact]
    public void ChainBuilderFindsIntermediatesFromExtras()
    {
        using var root = TestCerts.Ca("CN=Chain Root");
        using var intermediate = TestCerts.Issue(root, "CN=Chain Intermediate", [new X509BasicConstraintsExtension(true, false, 0, true)],
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign);
        using var leaf = TestCerts.Issue(intermediate, "CN=Chain Leaf", X509KeyUsageFlags.DigitalSignature);
        using var other = TestCerts.SelfSigned("CN=Unrelated");

        // The extras include the leaf itself and the root; revocation is not checked and an
        // unknown authority is allowed, as the test root is not trusted on this machine.
        using var chain = ChainBuilder.BuildChain(leaf, [intermediate, root, leaf], true, X509RevocationMode.NoCheck,
            X509VerificationFlags.AllowUnknownCertificateAuthority, out var success);

        Assert.True(success, ChainBuilder.FormatChainStatusReasons(chain));
        Assert.Equal(3, chain.ChainElements.Count);
        // The chain is leaf, intermediate and root, and IntermediatesOnly drops both ends.
        Assert.Equal([intermediate.Thumbprint], ChainBuilder.IntermediatesOnly(chain).Select(c => c.Thumbprint));
        // Merge of leaf, [intermediate, leaf], [root, intermediate], [other] gives intermediate,
        // root, other: the leaf is left out and repeats appear once, in first-seen order.
        Assert.Equal([intermediate.Thumbprint, root.Thumbprint, other.Thumbprint],
            ChainBuilder.Merge(leaf, [intermediate, leaf], [root, intermediate], [other]).Select(c => c.Thumbprint));
    }

    [Fact]
    public void ResultErrorFromExceptionIsAFailure()
    {
        var exception = new InvalidOperationException("boom");

        // With no message, the exception's message becomes ErrorMessage; an explicit message takes
        // precedence.
        var typed = Result<int>.Error(exception: exception);
        var explicitMessage = Result<int>.Error("explicit", exception);

        Assert.False(typed.IsSuccess);
        Assert.Equal("boom", typed.ErrorMessage);
        Assert.Equal("explicit", explicitMessage.ErrorMessage);
        Assert.False(Result.Error(exception: exception).IsSuccess);
        Assert.True(Result<int>.Success(3).IsSuccess);
    }
}
