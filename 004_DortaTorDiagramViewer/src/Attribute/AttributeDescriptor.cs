/*
 * Immutable record carrying everything needed to build an attribute: its identity, data type,
 * default text, editing hints and optional hooks that validate, format or parse values.
 */
using DortaTor.Desktop.Harmonic.Enumerations;
using System;
using System.Collections.Generic;

#nullable enable

namespace DortaTor.DiagramViewer.Attribute;

public record AttributeDescriptor(
    string Name,
    string DisplayName,
    Type DataType,
    string DefaultValue,
    InputFieldType FieldType = default,
    IEnumerable<string>? EnumValues = null,
    Func<string, string>? Validator = null,
    Func<object, string>? Formatter = null,
    Func<string, object>? Parser = null,
    string? Description = null,
    bool IsEditable = true);
