/*
 * Each test builds a model object and checks the boolean FilterHelper.Filter returns for a list of
 * property paths and a filter text. Together they pin down plain text as a case-insensitive regex,
 * "key=value" as an exact comparison, and "/" paths that search every item of a child list.
 */
using ReSI.L2TP;
using ReSI.Models;
using Xunit;

namespace ReSI.Tests
{
    /// <summary>
    /// FilterHelper as the connection list (property "Name"), a connection's targets (a path
    /// through "Command.Name") and the operator's site list (a child list through
    /// "Fusers/Maintainer.Name") call it.
    /// </summary>
    public class FilterTests
    {
        /// <summary>
        /// "ID=7" below matches although ID is not listed, so key=value looks up the property by
        /// its own name.
        /// </summary>
        private static readonly string[] ListProperties = { "Name" };

        [Fact]
        public void ConnectionList_MatchesTheNameCaseInsensitivelyAsARegex()
        {
            var rcon = new RendezvousConnection { ID = 7, Name = "Plant North" };
            // An empty filter text matches any object.
            Assert.True(FilterHelper.Filter(rcon, ListProperties, ""));
            Assert.True(FilterHelper.Filter(rcon, ListProperties, "NORTH"));
            Assert.True(FilterHelper.Filter(rcon, ListProperties, "^plant.*h$"));
            Assert.False(FilterHelper.Filter(rcon, ListProperties, "south"));

            // A connection view's row without a command: its "Command.Name" has no value.
            var target = new L2tpTarget { Name = "S7" };
            Assert.True(FilterHelper.Filter(target, new[] { "Address", "Name", "Description", "Command.Name" }, "S7"));
        }

        [Fact]
        public void KeyValue_ComparesOnePropertyExactly_AndABrokenPatternHidesNothing()
        {
            var rcon = new RendezvousConnection { ID = 7, Name = "Plant North" };
            Assert.True(FilterHelper.Filter(rcon, ListProperties, "ID=7"));
            // The comparison is exact: "70" fails against 7 rather than matching as a substring.
            Assert.False(FilterHelper.Filter(rcon, ListProperties, "ID=70"));
            Assert.False(FilterHelper.Filter(rcon, ListProperties, "Missing=7"));
            // "(" is not a valid regex; Filter returns true instead of throwing.
            Assert.True(FilterHelper.Filter(rcon, ListProperties, "("));
        }

        [Fact]
        public void SiteList_SearchesTheNamesOfTheSitesMaintainers()
        {
            var fbz = new FBZ { Name = "Plant North" };
            fbz.Fusers.Add(new Fuser { Maintainer = new Maintainer { Name = "Alice" } });
            string[] properties = { "Name", "Fusers/Maintainer.Name" };
            Assert.True(FilterHelper.Filter(fbz, properties, "alice"));
            // "north" is only in the site's name and "alice" only in a maintainer's, yet the text
            // matches.
            Assert.True(FilterHelper.Filter(fbz, properties, "north alice"));
            Assert.False(FilterHelper.Filter(fbz, properties, "bob"));
        }
    }
}
