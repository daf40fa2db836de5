/*
 * Calls Program.Main in-process. A two-file run must exit 0 and write the three distinct lines in
 * order, and an unknown option must exit 2 during argument parsing, before any run. The test
 * directory also serves as the --temp folder.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace DataCleaner.Core.Tests;

public sealed class ProgramTests
{
    [Fact]
    public async Task Main_DeduplicatesInputsAndRejectsUnknownOption()
    {
        string directory = Directory.CreateTempSubdirectory("dedup-program").FullName;
        string a = Path.Combine(directory, "a.txt"), b = Path.Combine(directory, "b.txt"), output = Path.Combine(directory, "out.txt");
        File.WriteAllText(a, "pear\napple\npear\n");
        File.WriteAllText(b, "apple\nbanana\n");

        int exitCode = await Program.Main(new[] { "--output", output, "--temp", directory, a, b });

        Assert.Equal(0, exitCode);
        Assert.Equal(new[] { "apple", "banana", "pear" }, File.ReadAllLines(output));
        Assert.Equal(2, await Program.Main(new[] { "--bogus", a }));
        Directory.Delete(directory, true);
    }
}
