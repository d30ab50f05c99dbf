using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Brushes = System.Windows.Media.Brushes;

namespace HikariDenwaPbx;

/// <summary>
/// The JSON key names are fixed by attributes, so renaming a C# property does not change the
/// serialized snake_case keys.
/// </summary>
public sealed record ToolReportEnvelope(
    [property: System.Text.Json.Serialization.JsonPropertyName("tool")]        string Tool,
    [property: System.Text.Json.Serialization.JsonPropertyName("case_id")]     string CaseId,
    [property: System.Text.Json.Serialization.JsonPropertyName("timestamp")]   string Timestamp,
    [property: System.Text.Json.Serialization.JsonPropertyName("summary")]     string Summary,
    [property: System.Text.Json.Serialization.JsonPropertyName("detail_file")] string DetailFile
);
