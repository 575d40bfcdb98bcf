namespace Jaltario.Institutes;

/// <summary>A cell: a value and its style.</summary>
public readonly record struct XCell(object? Value, XStyle? Style);
