/*
 * Checks Main's exit codes: 2 for wrong arguments, and 1 when the text command fails, for both an
 * existing .DOC file and the same path after deletion.
 */
namespace Northwind.Redact.Tests;

public class ProgramTests
{
    [Fact]
    public async Task WrongArgumentsGiveTwoAndAFailureGivesOne()
    {
        Assert.Equal(2, await Program.Main(["read"]));
        Assert.Equal(2, await Program.Main(["shred", "x.png"]));

        var doc = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".DOC");
        await File.WriteAllTextAsync(doc, "not read");
        try { Assert.Equal(1, await Program.Main(["text", doc])); }
        finally { File.Delete(doc); }
        Assert.Equal(1, await Program.Main(["text", doc]));
    }
}
