/*
 * Immutable record whose positional properties serialize with System.Text.Json under the
 * snake_case names given in each JsonPropertyName attribute.
 */
using System.Text.Json.Serialization;

namespace HikariDenwaPbx;

public sealed record ToolReportEnvelope(
    [property: JsonPropertyName("tool")]        string Tool,
    [property: JsonPropertyName("case_id")]     string CaseId,
    [property: JsonPropertyName("timestamp")]   string Timestamp,
    [property: JsonPropertyName("summary")]     string Summary,
    [property: JsonPropertyName("detail_file")] string DetailFile
);
