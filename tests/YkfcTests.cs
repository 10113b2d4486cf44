/*
 * Tests that a YkfcPost publisher, driven through the Drive helpers against a stub site, posts
 * sale and rental listings, refreshes and deletes them, reuses a logged-in session, and reports
 * the site's own error text. Each test checks what the stub site stored through `site.Find`,
 * `ListOf` or `Listings`. All tests share one StubFixture through the "stub" collection, so the
 * stored listings build up across tests. For that reason, count checks compare against a value
 * read just before the action rather than a fixed number.
 */
using System.Collections.Generic;
using HouseClient;
using SiteStubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit does not run tests of the same collection in parallel, so one test's changes to the
    /// shared stub site cannot interleave with another's.
    /// </summary>
    [Collection("stub")]
    public class YkfcTests
    {
        readonly StubFixture fixture;
        readonly YkfcSite site;

        public YkfcTests(StubFixture fixture)
        {
            this.fixture = fixture;
            // The site object is read from the shared server, so it already holds listings left by
            // earlier tests.
            site = fixture.Server.Site<YkfcSite>();
        }

        [Fact]
        public void PostsSaleAndRentalWithIdAndLink()
        {
            var houses = Drive.Examples();
            var results = Drive.Post(Drive.Publisher<YkfcPost>(), houses[0], houses[1]);

            Assert.Equal(2, results.Count);
            Assert.True(results[0].Success, results[0].Message);
            Assert.True(results[1].Success, results[1].Message);
            // The link is built from the returned id, with a sale using the sell_view page and a
            // rental the hire_view page. This also shows that results keep the order of the houses
            // passed in.
            Assert.Equal("http://www.ykfc.net/sell_view.php?id=" + results[0].Id, results[0].Url);
            Assert.Equal("http://www.ykfc.net/hire_view.php?id=" + results[1].Id, results[1].Url);
            Listing sale = site.Find(StubFixture.User, results[0].Id);
            Listing rent = site.Find(StubFixture.User, results[1].Id);
            // Kind tells the two listing types apart: "cs" for the sale here and "cz" for the
            // rental below.
            Assert.Equal("cs", sale.Kind);
            Assert.Equal("天山区", sale["quyu"]);
            Assert.Equal("阳光小区", sale["xqmc"]);
            Assert.Equal("85", sale["price"]);
            Assert.Equal("3", sale["shi"]);
            Assert.Equal("18", sale["zongceng"]);
            Assert.Equal("3", sale["zxcd"]);
            // The multi-valued `ss[]` field comes back as a single comma-joined string, in the
            // order shown.
            Assert.Equal("暖气,天然气,宽带", sale["ss[]"]);
            Assert.Equal(houses[0].ContentText, sale["house_ms"]);
            Assert.Equal("13900000000", sale["tel"]);
            // A field named 重置 must not be among the values the site received.
            Assert.Null(sale["重置"]);
            Assert.Equal("cz", rent.Kind);
            Assert.Equal("幸福花园", rent["xqmc"]);
            Assert.Equal("2500", rent["price"]);
            Assert.Equal("床,空调,热水器,宽带", rent["ss[]"]);
        }

        [Fact]
        public void RefreshesAndDeletesPostedListings()
        {
            var houses = Drive.Examples();
            var publisher = Drive.Publisher<YkfcPost>();
            var posted = Drive.Post(publisher, houses[0], houses[1]);
            var ids = new List<string> { posted[0].Id, posted[1].Id };

            var refreshed = Drive.Run(publisher, HousePostAction.Refresh, houses, ids);
            Assert.True(refreshed[0].Success && refreshed[1].Success);
            Assert.NotNull(site.Find(StubFixture.User, ids[0]).Refreshed);
            Assert.NotNull(site.Find(StubFixture.User, ids[1]).Refreshed);

            // The sale count is taken just before the delete so that the minus-one check holds
            // whatever other tests have posted.
            int sales = site.ListOf(StubFixture.User, "cs").Count;
            var deleted = Drive.Run(publisher, HousePostAction.Delete, new[] { houses[0] }, new[] { ids[0] });
            Assert.True(deleted[0].Success);
            Assert.Null(site.Find(StubFixture.User, ids[0]));
            Assert.Equal(sales - 1, site.ListOf(StubFixture.User, "cs").Count);
            Assert.NotNull(site.Find(StubFixture.User, ids[1]));
            // Deleting an id that is already gone fails, and the result carries the site's
            // message.
            var again = Drive.Run(publisher, HousePostAction.Delete, new[] { houses[0] }, new[] { ids[0] })[0];
            Assert.False(again.Success);
            Assert.Equal("请选择要删除的房源！", again.Message);
        }

        [Fact]
        public void SecondActionReusesLiveSessionAndLogsInAgainWhenItLapsed()
        {
            var houses = Drive.Examples();
            var publisher = Drive.Publisher<YkfcPost>();
            string id = Drive.Post(publisher, houses[0])[0].Id;

            // A new login would now fail, so success shows the live session was reused.
            publisher.CurrentSiteUser.Password = "changed";
            var again = Drive.Run(publisher, HousePostAction.Refresh, new[] { houses[0] }, new[] { id });
            Assert.True(again[0].Success, again[0].Message);

            // Ending the server sessions forces a fresh login. With the password changed above,
            // that login fails, which proves the earlier success came from the reused session.
            fixture.Server.EndSessions();
            var lapsed = Drive.Run(publisher, HousePostAction.Refresh, new[] { houses[0] }, new[] { id });
            Assert.False(lapsed[0].Success);
            Assert.Equal("用户名或密码错误！", lapsed[0].Message);
        }

        [Fact]
        public void WrongPasswordReportsSiteMessage()
        {
            // A failed login must leave the store unchanged and return no id.
            int before = site.Listings.Count;
            var results = Drive.Post(Drive.Publisher<YkfcPost>("wrong"), Drive.Examples()[0]);

            Assert.False(results[0].Success);
            Assert.Equal("用户名或密码错误！", results[0].Message);
            Assert.Null(results[0].Id);
            Assert.Equal(before, site.Listings.Count);
        }

        [Fact]
        public void RefusedListingReportsSiteMessage()
        {
            HouseData house = Drive.Examples()[1];
            // An empty AreaName makes the site refuse the listing. The site's message is passed
            // through as the result message, and nothing is stored.
            house.AreaName = "";
            int before = site.Listings.Count;
            var results = Drive.Post(Drive.Publisher<YkfcPost>(), house);

            Assert.False(results[0].Success);
            Assert.Equal("请填写小区名称！", results[0].Message);
            Assert.Equal(before, site.Listings.Count);
        }
    }
}
