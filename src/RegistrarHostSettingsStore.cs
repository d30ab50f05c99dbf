/*
 * Rewrites only the registrar host value in an appsettings.json file and leaves every other
 * property as parsed. It first rejects repeated top-level names, then parses the text into a
 * JsonObject. It finds the existing key whatever its case and returns false when its string value
 * already matches exactly. Otherwise it sets or appends the key and writes the whole object back
 * indented, and parse errors surface as InvalidDataException.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HikariDenwaPbx;

/// <summary>
/// appsettings.jsonのSipRegistrarHostだけを更新する。JsonSerializerで全体を読み書きすると
/// ファイルに無い項目や保存対象外の項目を上書きしてしまうため、ホスト欄1つだけを
/// DOM経由で差し込み、項目が無ければ書き足す。
/// </summary>
public static class RegistrarHostSettingsStore
{
    private const string HostKey = nameof(PbxConfig.SipRegistrarHost);

    /// <summary>書き込んだらtrue。変更が無ければ(書込なし)false。</summary>
    public static bool SaveRegistrarHost(string configPath, string registrarHost)
    {
        if (!File.Exists(configPath))
            throw new FileNotFoundException("appsettings.json が見つかりません。", configPath);

        string json;
        try
        {
            var text = File.ReadAllText(configPath);
            ThrowIfDuplicateProperty(text);
            // With default parse options, comments or trailing commas in the file raise
            // JsonException, which the catch below turns into InvalidDataException.
            var root = JsonNode.Parse(text) as JsonObject
                       ?? throw new InvalidDataException("appsettings.json の最上位がオブジェクトではありません。");
            // Reuses the file's own spelling of the key, such as "sipRegistrarHost", so the write
            // replaces that property instead of adding a second one.
            var key = root.Select(pair => pair.Key)
                .FirstOrDefault(name => string.Equals(name, HostKey, StringComparison.OrdinalIgnoreCase));
            if (key is not null &&
                root[key] is JsonValue value &&
                value.TryGetValue<string>(out var current) &&
                string.Equals(current, registrarHost, StringComparison.Ordinal))
            {
                // 変更が無ければ書き戻さない（ファイルの更新時刻を進めない）。
                return false;
            }
            root[key ?? HostKey] = registrarHost;
            json = root.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            throw new InvalidDataException("appsettings.json をJSONとして読めません。", ex);
        }
        File.WriteAllText(configPath, json);
        return true;
    }

    /// <summary>
    /// 同じプロパティの重複を拒否する。System.Text.JsonのParse・設定バインダ双方が後者で上書きするため、
    /// 重複を黙って書き換えると意図しない設定になる。
    /// </summary>
    private static void ThrowIfDuplicateProperty(string text)
    {
        using var document = JsonDocument.Parse(text);
        if (document.RootElement.ValueKind != JsonValueKind.Object) return;
        // Only top-level names are checked, and case is ignored, so "Port" and "port" count as a
        // repeat.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!names.Add(property.Name))
                throw new InvalidDataException("appsettings.json に項目 " + property.Name + " が2つあります。");
        }
    }
}
