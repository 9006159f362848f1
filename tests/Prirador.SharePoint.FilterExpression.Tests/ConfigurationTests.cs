/*
 * Checks that the default filter-expression provider is the CAML one and that the provider named
 * Sql is the SQL one.
 */
using Xunit;

namespace Prirador.SharePoint.FilterExpression.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void ProvidersComeFromTheConfigurationSection()
        {
            Assert.IsType<CamlFilterExpressionProvider>(FilterExpression.Provider);
            Assert.IsType<SqlFilterExpressionProvider>(FilterExpression.Providers["Sql"]);
        }
    }
}
