/*
 * Marks a property that SensitiveRedactingResolver serializes through SensitiveStringConverter, so
 * its value is masked.
 */
namespace SysaTix.Service;

[AttributeUsage(AttributeTargets.Property)]
public sealed class SensitiveAttribute : Attribute;
