using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace SysaTix.Service;

/// <summary>
/// JsonSerializerOptions.TypeInfoResolver that wraps the default
/// reflection-based resolver and, for any JsonPropertyInfo annotated with
/// [Sensitive], replaces the converter with <see cref="SensitiveStringConverter"/>.
/// </summary>
public sealed class SensitiveRedactingResolver : DefaultJsonTypeInfoResolver
{
    /// <summary>
    /// Options for exports that leave the engine (profiles, support bundles): property names as
    /// stored, every [Sensitive] value masked.
    /// </summary>
    public static JsonSerializerOptions ExportOptions { get; } = new()
    {
        WriteIndented = true,
        TypeInfoResolver = new SensitiveRedactingResolver(),
    };

    /// <summary>
    /// The masking converter is applied only when the serializer options use this resolver; other
    /// options leave values as they are.
    /// </summary>
    public override JsonTypeInfo GetTypeInfo(Type type, JsonSerializerOptions options)
    {
        var info = base.GetTypeInfo(type, options);
        foreach (var prop in info.Properties)
        {
            // The attribute is looked up only on the property itself, with inherited attributes
            // ignored.
            if (prop.AttributeProvider?.IsDefined(typeof(SensitiveAttribute), false) == true)
            {
                // This replacement assumes string-typed properties, because the converter handles
                // string? only.
                prop.CustomConverter = new SensitiveStringConverter();
            }
        }
        return info;
    }
}
