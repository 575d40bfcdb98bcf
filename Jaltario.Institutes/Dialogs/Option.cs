/*
 * Generic record pairing a value of type T with its display name.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jaltario.Institutes.Dialogs;

public record Option<T>(T Value, string Name);
