/*
 * Tests the CAML and SQL filter-expression providers by saving node trees, comparing the generated
 * CAML or SQL WHERE text, and loading them back. A static constructor builds one Tasks list on a
 * stub web application, and every CAML test reads and writes filters at that list through Place.
 * Node and Block build leaf and group nodes, and Where derives from WhereSqlBuilder to render SQL.
 * Condition keys must be ones the provider offers for the field, or loading and building throw.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Prirador.SharePoint.FilterExpression.Tests
{
    public class ProviderTests
    {
        private static readonly string Place;

        /// <summary>
        /// Runs once before the first test, so all the CAML tests share this list and Place.
        /// </summary>
        static ProviderTests()
        {
            var site = new SPWebApplication("fx", new Uri("http://fx.test/")).Sites.Add("http://fx.test", "admin", "admin@fx.test");
            var list = site.RootWeb.Lists[site.RootWeb.Lists.Add("Tasks", "", SPListTemplateType.GenericList)];
            // The Number, Boolean and Choice field types set here reappear as the Value Type
            // attributes in the expected CAML.
            list.Fields.Add(new SPFieldNumber(list.Fields, "Count"));
            list.Fields.Add(new SPField(list.Fields, "Boolean", "Done"));
            var status = new SPFieldChoice(list.Fields, "Status");
            status.Choices.AddRange(new[] { "Open", "Late", "Closed" });
            list.Fields.Add(status);
            Place = CamlFilterExpressionProvider.CreateExpressionPlace(site.Url, site.Url, "Tasks");
        }

        /// <summary>
        /// The GUID keeps node keys unique. First throws InvalidOperationException when the
        /// provider offers no condition with that key for the field at Place.
        /// </summary>
        private static FilterExpressionNode Node(FilterExpressionProvider provider, string field, string condition, object value)
        {
            var key = field + "-" + Guid.NewGuid();
            var conditions = provider.GetElementConditions(Place, new FilterExpressionNode(key));
            return new FilterExpressionNode(key, field, conditions.First(c => c.Key == condition), value);
        }

        private static FilterExpressionNode Block(FilterExpressionNodeType type, params FilterExpressionNode[] children)
        {
            // A block's key is "-" plus a GUID, with no field part.
            var block = new FilterExpressionNode(type, "-" + Guid.NewGuid());
            block.ChildNodes.AddRange(children);
            return block;
        }

        [Fact]
        public void CamlProviderWritesGroupsAndOperatorsAndReadsThemBack()
        {
            var caml = new CamlFilterExpressionProvider();
            var filters = new FilterExpressionNodeCollection(new[] {
                Node(caml, "Title", "BeginsWith", "Report"),
                Block(FilterExpressionNodeType.OrBlock, Node(caml, "Count", "Gt", "5"), Node(caml, "Status", "IsAnyOf", new[] { "Open", "Late" })),
                Node(caml, "Done", "IsTrue", null) });

            caml.SaveFilters(Place, "key", filters);

            // The three top-level nodes fold left into nested And: (Title And the Or block) And
            // Done. IsAnyOf with Open and Late becomes an inner Or of two Eq, and IsTrue writes
            // the Boolean value 1.
            Assert.Equal("<Where><And><And><BeginsWith><FieldRef Name=\"Title\" /><Value Type=\"Text\">Report</Value></BeginsWith>"
                + "<Or><Gt><FieldRef Name=\"Count\" /><Value Type=\"Number\">5</Value></Gt><Or>"
                + "<Eq><FieldRef Name=\"Status\" /><Value Type=\"Choice\">Open</Value></Eq><Eq><FieldRef Name=\"Status\" /><Value Type=\"Choice\">Late</Value></Eq>"
                + "</Or></Or></And><Eq><FieldRef Name=\"Done\" /><Value Type=\"Boolean\">1</Value></Eq></And></Where>", caml.CamlSource);

            var loaded = caml.LoadFilters(Place, "key");
            // On reading back, the Or block has a null condition, and IsAnyOf returns as two
            // separate Eq children.
            Assert.Equal(new[] { "BeginsWith", null, "IsTrue" }, loaded.Select(n => n.Condition == null ? null : n.Condition.Key));
            Assert.Equal(new[] { "Gt", "Eq", "Eq" }, loaded[1].ChildNodes.Select(n => n.Condition.Key));
        }

        [Fact]
        public void CamlProviderKeepsAnOrOfNotEqualsOnAChoice()
        {
            var caml = new CamlFilterExpressionProvider { CamlSource = "<Where><Or><Neq><FieldRef Name=\"Status\" /><Value Type=\"Choice\">Open</Value></Neq>"
                + "<Neq><FieldRef Name=\"Status\" /><Value Type=\"Choice\">Late</Value></Neq></Or></Where>" };
            // An Or of two Neq on the same choice field loads as two Neq children; it is not
            // folded into a single condition.
            Assert.Equal(new[] { "Neq", "Neq" }, caml.LoadFilters(Place, "key")[0].ChildNodes.Select(n => n.Condition.Key));
        }

        [Fact]
        public void CamlProviderReadsAValueTypeThatSPFieldTypeLacks()
        {
            // LookupMulti is not an SPFieldType member, yet the Eq condition and the value Open
            // still load.
            var caml = new CamlFilterExpressionProvider { CamlSource = "<Where><Eq><FieldRef Name=\"Status\" /><Value Type=\"LookupMulti\">Open</Value></Eq></Where>" };
            var loaded = caml.LoadFilters(Place, "key");
            Assert.Equal("Eq", loaded[0].Condition.Key);
            Assert.Equal("Open", loaded[0].Value);
        }

        [Fact]
        public void SqlProviderNodesBecomeAWhereClause()
        {
            var sql = new SqlFilterExpressionProvider();
            // Here the column name serves as both node key and field, and the condition key is
            // passed twice with an empty last argument.
            Func<string, string, object, FilterExpressionNode> node = (column, key, value) =>
                new FilterExpressionNode(column, column, new ConditionElement(ConditionElementType.Text, key, key, ""), value);
            sql.SaveFilters("db#Orders", "key", new FilterExpressionNodeCollection(new[] {
                node("Customer", "Eq", "O'Brien"),
                Block(FilterExpressionNodeType.OrBlock, node("Total", "Geq", 100), node("Customer", "Contains", "Ltd")),
                node("Paid", "IsTrue", null),
                node("Shipped", "Today", null) }));

            // O'Brien is N-prefixed with its quote doubled, the number 100 stays unquoted,
            // Contains becomes LIKE N'%Ltd%', IsTrue becomes =1 and Today becomes a BETWEEN of two
            // DateTime placeholders. Each node is wrapped in parentheses and joined by AND.
            Assert.Equal("WHERE ([Customer]=N'O''Brien') AND (([Total]>=100) OR ([Customer] LIKE N'%Ltd%')) AND ([Paid]=1)"
                + " AND ([Shipped] BETWEEN {DateTime:TodayStart} AND {DateTime:TodayEnd})", Where.Build(sql.LoadFilters("db#Orders", "key")));
        }

        [Fact]
        public void ABadConditionIsRefused()
        {
            var caml = new CamlFilterExpressionProvider { CamlSource = "<Where><Contains><FieldRef Name=\"Done\" /><Value Type=\"Boolean\">1</Value></Contains></Where>" };
            // Contains is not among the conditions offered for the Boolean field Done, so loading
            // throws with this message.
            Assert.Equal("Cannot find ConditionElement for 'Done' field.", Assert.Throws<ArgumentException>(() => caml.LoadFilters(Place, "key")).Message);

            // The condition key Sum is one the SQL builder cannot write, so Build throws
            // ArgumentException.
            var bad = new FilterExpressionNode("Total", "Total", new ConditionElement(ConditionElementType.Text, "Sum", "Sum", ""), 1);
            Assert.Throws<ArgumentException>(() => Where.Build(new FilterExpressionNodeCollection(new[] { bad })));
        }

        /// <summary>WhereSqlBuilder writes through its protected members, so it is used by deriving from it.</summary>
        private class Where : WhereSqlBuilder
        {
            private readonly FilterElementCollection filters;
            /// <summary>
            /// Keeps its own reference to the collection given to the base, so Build can fill it
            /// after construction.
            /// </summary>
            private Where(FilterElementCollection filters) : base(filters) { this.filters = filters; }

            public static string Build(FilterExpressionNodeCollection nodes)
            {
                // The filters must be filled before WriteWhereElement runs, because the builder
                // writes from that collection.
                var where = new Where(new FilterElementCollection());
                where.filters.AddRange(where.ConvertNodeToElement(nodes));
                where.WriteWhereElement();
                // TrimEnd removes any trailing whitespace so the text can be compared exactly.
                return where.InnerBuilder.ToString().TrimEnd();
            }
        }
    }
}
