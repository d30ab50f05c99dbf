/*
 * Tests RegistrarHostSettingsStore.SaveRegistrarHost on a temporary JSON settings file. An
 * existing key of any case is rewritten in place with the other keys and their order kept. A
 * missing key is appended. Writing an unchanged value returns false, and duplicate keys that
 * differ only in case throw; in both cases the file text stays exactly as it was.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace HikariDenwaPbx.Tests;

public sealed class RegistrarHostSettingsStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary file, which Dispose deletes. TempFile overwrites
    /// it with the given text.
    /// </summary>
    private readonly string _path = Path.GetTempFileName();

    public void Dispose() => File.Delete(_path);

    private string TempFile(string text)
    {
        File.WriteAllText(_path, text);
        return _path;
    }

    [Fact]
    public void Existing_key_of_any_case_is_updated_in_place_keeping_the_rest()
    {
        var path = TempFile("""{"Logging":{"Level":"Debug"},"sipregistrarhost":"10.0.0.1","Port":5060}""");
        Assert.True(RegistrarHostSettingsStore.SaveRegistrarHost(path, "10.0.0.2"));
        var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        // The key keeps its lowercase spelling and its position; only the value changes.
        Assert.Equal(["Logging", "sipregistrarhost", "Port"], root.Select(p => p.Key));
        Assert.Equal("10.0.0.2", (string?)root["sipregistrarhost"]);
        Assert.Equal("Debug", (string?)root["Logging"]!["Level"]);
        Assert.Equal(5060, (int)root["Port"]!);
    }

    [Fact]
    public void Missing_key_is_appended()
    {
        var path = TempFile("""{"Port":5060}""");
        Assert.True(RegistrarHostSettingsStore.SaveRegistrarHost(path, "10.0.0.2"));
        var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        // A new key is written as SipRegistrarHost at the end.
        Assert.Equal(["Port", "SipRegistrarHost"], root.Select(p => p.Key));
        Assert.Equal("10.0.0.2", (string?)root["SipRegistrarHost"]);
    }

    [Theory]
    [InlineData("""{ "SipRegistrarHost" : "10.0.0.2" }""", false)]
    [InlineData("""{"SipRegistrarHost":"10.0.0.1","sipRegistrarHost":"10.0.0.3"}""", true)]
    public void Unchanged_or_duplicated_key_leaves_the_file_as_it_was(string text, bool duplicate)
    {
        var path = TempFile(text);
        if (duplicate)
            Assert.Throws<InvalidDataException>(() => RegistrarHostSettingsStore.SaveRegistrarHost(path, "10.0.0.2"));
        else
            Assert.False(RegistrarHostSettingsStore.SaveRegistrarHost(path, "10.0.0.2"));
        // The file is compared as text, so even the spacing of the first case must survive.
        Assert.Equal(text, File.ReadAllText(path));
    }
}
