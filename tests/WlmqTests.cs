/*
 * WlmqPost against the stand-in www.wlmq.com: posting each kind to its own form with photos,
 * delete, session reuse, and the login refusals.
 */
using System.Linq;
using HouseClient;
using SiteStubs;
using Xunit;

namespace Tests
{
    [Collection("stub")]
    public class WlmqTests
    {
        readonly StubFixture fixture;
        readonly WlmqSite site;

        public WlmqTests(StubFixture fixture)
        {
            this.fixture = fixture;
            site = fixture.Server.Site<WlmqSite>();
        }

        [Fact]
        public void PostsSaleRentShopAndOfficeWithPhotos()
        {
            var houses = Drive.Examples();
            // Each special kind is a fresh copy of an example: the shop and factory come from the
            // sale, the office from the rental.
            var shop = Drive.Examples()[0];
            shop.SubType = HouseDataSubType.Shop;
            shop.SubTypeName = "商铺";
            shop.ShopData.Type = "临街门面";
            shop.Title = "人民路临街旺铺出售";
            var office = Drive.Examples()[1];
            office.SubType = HouseDataSubType.Office;
            office.OfficeData.Type = "纯写字楼";
            office.Title = "友好路纯写字楼出租";
            var factory = Drive.Examples()[0];
            // The factory keeps no special type name of its own, so it expects the "other-sale"
            // kind with type "厂房".
            factory.SubType = HouseDataSubType.Factory;
            factory.SubTypeName = "厂房";
            factory.AreaName = "北郊工业园";
            houses.Add(shop);
            houses.Add(office);
            houses.Add(factory);

            var results = Drive.Post(Drive.Publisher<WlmqPost>(), houses.ToArray());

            Assert.Equal(5, results.Count);
            string[] kinds = { "home-sale", "home-rent", "shop-sale", "office-rent", "other-sale" };
            string[] types = { "住宅", "整租", "临街门面", "纯写字楼", "厂房" };
            // Listings made from the sale example expect sub-area 101, those from the rental
            // expect 201.
            string[] subAreas = { "101", "201", "101", "201", "101" };
            // The office rent is expected as the rental's 2500 divided by 80 and then by 30, i.e.
            // 31.25 / 30 ≈ 1.0417, formatted with the current culture just as the publisher
            // formats it.
            string[] prices = { "85", "2500", "85", (2500.0 / 80 / 30).ToString(), "85" };
            for (int i = 0; i < 5; i++)
            {
                Assert.True(results[i].Success, results[i].Message);
                // Each posted listing is reported with its preview page as Url.
                Assert.Equal("http://www.wlmq.com/preview/" + results[i].Id + ".html", results[i].Url);
                Listing stored = site.Find(StubFixture.User, results[i].Id);
                Assert.Equal(kinds[i], stored.Kind);
                Assert.Equal(houses[i].Title, stored["title"]);
                Assert.Equal(houses[i].AreaName, stored["comm_name"]);
                Assert.Equal(types[i], stored["type"]);
                Assert.Equal(subAreas[i], stored["son_area"]);
                Assert.Equal(prices[i], stored["price"]);
                // Photos come as repeated "info_images[]" fields, one for each image, each naming
                // a file the stub received.
                var photos = stored.Fields.GetValues("info_images[]");
                Assert.Equal(houses[i].AllImages.Count, photos.Length);
                Assert.All(photos, p => Assert.True(site.Files.ContainsKey(p)));
            }
        }

        [Fact]
        public void DeleteRemovesThePostedListing()
        {
            var publisher = Drive.Publisher<WlmqPost>();
            var house = Drive.Examples()[0];
            var posted = Drive.Post(publisher, house).Single();
            Assert.True(posted.Success, posted.Message);

            // Delete takes the id that the earlier post returned, paired with the same house.
            var deleted = Drive.Run(publisher, HousePostAction.Delete, new[] { house }, new[] { posted.Id }).Single();

            Assert.True(deleted.Success, deleted.Message);
            Assert.Null(site.Find(StubFixture.User, posted.Id));
            // A null kind lists the user's listings of every kind.
            Assert.DoesNotContain(site.ListOf(StubFixture.User, null), l => l.Id.ToString() == posted.Id);
        }

        [Fact]
        public void SecondActionReusesTheLiveSessionAndLogsInAgainOnceItEnds()
        {
            var publisher = Drive.Publisher<WlmqPost>();
            var house = Drive.Examples()[1];
            Assert.True(Drive.Post(publisher, house).Single().Success);
            int logins = site.Logins;

            Assert.True(Drive.Post(publisher, house).Single().Success);
            // No new login happened, so the live session was reused.
            Assert.Equal(logins, site.Logins);

            fixture.Server.EndSessions();
            var again = Drive.Post(publisher, house).Single();
            Assert.True(again.Success, again.Message);
            // After the site ends its sessions, exactly one new login is made.
            Assert.Equal(logins + 1, site.Logins);
        }

        [Fact]
        public void UnverifiedAccountIsReported()
        {
            int count = site.ListOf(StubFixture.User, null).Count;
            // The site is shared, so the unverified mark is removed in finally even if an
            // assertion fails.
            site.Unverified.Add(StubFixture.User);
            try
            {
                var result = Drive.Post(Drive.Publisher<WlmqPost>(), Drive.Examples()[0]).Single();
                Assert.False(result.Success);
                Assert.Equal("您的用户未通过乌鲁木齐网验证，验证后获得更高的发帖量", result.Message);
                // An unchanged count shows that nothing was stored for the refused account.
                Assert.Equal(count, site.ListOf(StubFixture.User, null).Count);
            }
            finally
            {
                site.Unverified.Remove(StubFixture.User);
            }
        }

        [Fact]
        public void WrongPasswordIsReportedWithTheSiteMessage()
        {
            var result = Drive.Post(Drive.Publisher<WlmqPost>("wrong"), Drive.Examples()[0]).Single();

            Assert.False(result.Success);
            // The site's own login message is passed through unchanged.
            Assert.Equal("用户名或密码错误", result.Message);
        }

        [Fact]
        public void RefusedListingReportsTheSiteMessage()
        {
            int count = site.ListOf(StubFixture.User, null).Count;
            var house = Drive.Examples()[0];
            house.AreaName = "";

            var result = Drive.Post(Drive.Publisher<WlmqPost>(), house).Single();

            Assert.False(result.Success);
            Assert.Equal("请填写小区名称", result.Message);
            // The refused listing leaves the user's listing count unchanged.
            Assert.Equal(count, site.ListOf(StubFixture.User, null).Count);
        }
    }
}
