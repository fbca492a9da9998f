/*
 * Checks the JSON device repositories: OpcUaRepository saving and loading through its own folder
 * and through any chosen file, and ProfinetRepository parsing loose JSON text. Enums are stored as
 * their names, and bad input gives an empty list rather than an error.
 */
using FieldbusAnalyzer.Core.OpcUa.Models;
using FieldbusAnalyzer.Core.Profinet.Models;
using FieldbusAnalyzer.Infrastructure.Repository;

namespace FieldbusAnalyzer.Tests.Infrastructure;

public class RepositoryTests
{
    [Fact]
    public void SaveToAndLoadFrom_RoundTripWithEnumsAsNames()
    {
        var dir = Directory.CreateTempSubdirectory("fba_repo_").FullName;
        try
        {
            var repo = new OpcUaRepository(dir);
            var dev = new OpcUaDevice { Name = "Press", Nodes = [new OpcUaNode { Name = "T", DataType = OpcUaDataType.Float, ThresholdAlarm = 80 }] };
            var file = Path.Combine(dir, "export", "devices.json");
            // The "export" subfolder does not exist yet, so SaveTo must create it.
            repo.SaveTo(file, [dev]);
            Assert.Contains("\"Float\"", File.ReadAllText(file));

            var back = Assert.Single(repo.LoadFrom(file));
            Assert.Equal((dev.Id, "Press"), (back.Id, back.Name));
            // Node equality here compares values, so every node field, threshold included, must
            // survive the round trip.
            Assert.Equal(dev.Nodes[0], back.Nodes[0]);

            // Load reads the repository's own file, not the one written by SaveTo, so it starts
            // empty.
            Assert.Empty(repo.Load());
            repo.Save([dev, back]);
            Assert.Equal(2, repo.Load().Count);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("{ not json")]
    [InlineData("[]")]
    [InlineData("null")]
    public void ParseJson_GivesEmptyList(string? text)
        => Assert.Empty(new ProfinetRepository(Path.GetTempPath()).ParseJson(text));

    [Fact]
    public void ParseJson_ReadsSingleObjectWithAnyCase()
    {
        // A single object, not wrapped in an array, is accepted, with camelCase names and a
        // lower-case enum value.
        var dev = Assert.Single(new ProfinetRepository(Path.GetTempPath()).ParseJson("""{"name":"PLC","connectionType":"gateway"}"""));
        Assert.Equal(("PLC", ProfinetConnectionType.Gateway), (dev.Name, dev.ConnectionType));
    }
}
