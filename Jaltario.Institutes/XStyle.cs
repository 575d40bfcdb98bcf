namespace Jaltario.Institutes;

/// <summary>How an exported cell looks; XlsxSheet turns each into a ClosedXML style.</summary>
public enum XStyle
{
    /// <summary>Bold and larger, without a border.</summary>
    Title,
    Header,
    Text,
    /// <summary>No border and no format, for captions and signature lines.</summary>
    Plain,
    Centered,
    Date,
    Money,
    MoneyBold,
    TextTotal,
    MoneyTotal
}
