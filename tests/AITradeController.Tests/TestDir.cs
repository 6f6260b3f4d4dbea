/*
 * Gives each test a uniquely named temp folder, created on construction and deleted with all its
 * contents on dispose.
 */
namespace AITradeController.Tests;

/// <summary>A temporary folder for one test, removed when the test ends.</summary>
public sealed class TestDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "atc_" + Guid.NewGuid().ToString("N"));

    public TestDir() => Directory.CreateDirectory(Path);

    public string Sub(params string[] parts)
    {
        // Sub("a","b") yields Path/a/b and creates any missing levels.
        var p = System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());
        Directory.CreateDirectory(p);
        return p;
    }

    public void Dispose()
    {
        // Deletion errors are swallowed so Dispose never throws.
        try { Directory.Delete(Path, true); } catch { }
    }
}
