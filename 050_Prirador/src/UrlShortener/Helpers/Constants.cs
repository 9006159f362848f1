/*
 * Holds the property name strings and the feature id string that other classes read.
 * WebAppFeatureManager parses the id into a Guid.
 */
namespace Prirador.UrlShortener.Helpers
{
    internal static class Constants
    {
        internal static string ShortUrlPropertyName = "PriradorShortUrl";
        internal static string DefaultShortUrlPropertyName = "PriradorDefaultShortUrl";
        internal static string HttpModuleFietureId = "70faec47-8212-4f0d-b834-d2779e84d4b7";
    }
}
