/*
 * Holds a product identifier, the kind of value Evaluate compares with payload.Product.
 */
namespace Jaltario.Core.Licensing;

public static class JaltarioProducts
{
    public const string Institutes = "institutes";
}
