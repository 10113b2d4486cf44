using System.Linq;
using HouseClient;
using SiteStubs;
using Xunit;

namespace Tests
{
    [Collection("stub")]
    public class I0415Tests
    {
        readonly StubFixture fixture;
        readonly I0415Site site;

        public I0415Tests(StubFixture fixture)
        {
            this.fixture = fixture;
            // The site object lives in the fixture's server, so listings from earlier tests stay
            // in it.
            site = fixture.Server.Site<I0415Site>();
        }

        [Fact]
        public void PostsSaleRentalAndWantedWithPhotos()
        {
            var houses = Drive.Examples();
            // Examples() loads anew on each call, so this is a separate copy of the sale, which
            // the subtype name turns into the third, "qg" kind.
            var wanted = Drive.Examples()[0];
            wanted.SubTypeName = "求购";
            houses.Add(wanted);
            var results = Drive.Post(Drive.Publisher<i0415Post>(), houses.ToArray());

            Assert.Equal(3, results.Count);
            string[] kinds = { "cs", "cz", "qg" };
            // This assumes results arrive in list order, so results[i] matches houses[i] and
            // kinds[i].
            for (int i = 0; i < 3; i++)
            {
                Assert.True(results[i].Success, results[i].Message);
                Assert.Equal("http://fang.i0415.cn/show" + kinds[i] + ".asp?id=" + results[i].Id, results[i].Url);
                Listing stored = site.Find(StubFixture.User, results[i].Id);
                Assert.Equal(kinds[i], stored.Kind);
                Assert.Equal(houses[i].AreaName, stored["xqmc"]);
                Assert.Equal(houses[i].Wymc, stored["quyu"]);
                // Only the rental (i == 1) stores its price in "zj"; the other kinds use "jg".
                Assert.Equal(houses[i].Price.ToString(), stored[i == 1 ? "zj" : "jg"]);
                string[] pics = stored["picaddr"].Split(',');
                Assert.Equal(houses[i].AllImages.Count, pics.Length);
                // picaddr holds full image URLs, and removing the image host prefix gives the key
                // under which the stub keeps the uploaded file.
                Assert.All(pics, p => Assert.True(site.Files.ContainsKey(p.Replace("http://img.0415f.com/", "")), p));
            }
            Assert.Equal("暖气,天然气,宽带", site.Find(StubFixture.User, results[0].Id)["ptss"]);
            Assert.Equal("按季交费", site.Find(StubFixture.User, results[1].Id)["jnfs"]);
        }

        [Fact]
        public void DeletesPostedListingAndReportsUnknownId()
        {
            var publisher = Drive.Publisher<i0415Post>();
            var sale = Drive.Examples()[0];
            string id = Drive.Post(publisher, sale)[0].Id;

            // Ids pair with houses by position; the second id was never posted.
            var results = Drive.Run(publisher, HousePostAction.Delete, new[] { sale, sale }, new[] { id, "999999" });

            Assert.True(results[0].Success);
            // On success the site's message is reported in Url, not in Message.
            Assert.Equal("删除成功", results[0].Url);
            Assert.Null(site.Find(StubFixture.User, id));
            Assert.False(results[1].Success);
            Assert.Equal("删除失败", results[1].Message);
        }

        [Fact]
        public void SecondActionReusesLiveSessionAndLogsInAgainOnceItEnds()
        {
            var publisher = Drive.Publisher<i0415Post>();
            var sale = Drive.Examples()[0];
            Assert.True(Drive.Post(publisher, sale)[0].Success);

            // With a wrong password only a session still alive can carry the next post.
            publisher.CurrentSiteUser.Password = "wrong";
            var second = Drive.Post(publisher, sale)[0];
            Assert.True(second.Success, second.Message);
            Assert.NotNull(site.Find(StubFixture.User, second.Id));

            // Once sessions end, the next post has to log in, and the wrong password now fails it.
            fixture.Server.EndSessions();
            var third = Drive.Post(publisher, sale)[0];
            Assert.False(third.Success);
            Assert.Equal("密码错误，请重新输入！", third.Message);
        }

        [Fact]
        public void WrongPasswordReportsSiteReason()
        {
            int before = site.Listings.Count;
            var result = Drive.Post(Drive.Publisher<i0415Post>("bad-password"), Drive.Examples()[0]).Single();

            Assert.False(result.Success);
            Assert.Equal("密码错误，请重新输入！", result.Message);
            // An unchanged count shows that the refused post stored nothing.
            Assert.Equal(before, site.Listings.Count);
        }

        [Fact]
        public void RefusedListingReportsSiteReason()
        {
            var sale = Drive.Examples()[0];
            sale.AreaName = "";
            int before = site.Listings.Count;
            var result = Drive.Post(Drive.Publisher<i0415Post>(), sale).Single();

            Assert.False(result.Success);
            Assert.Equal("请填写小区名称！", result.Message);
            Assert.Equal(before, site.Listings.Count);
        }

        [Fact]
        public void ParsesSetCookieHeaderAsCommented()
        {
            // The two cookies are joined by a comma, and the expires date has a comma of its own;
            // the parse must not split there, or the count would not be 2.
            var cookies = new i0415Post().GetCookiesFromReponseHead(
                "ASPSESSIONIDQQ=ABC; path=/,jizhu=jz; expires=Wed, 09-Jun-2027 10:18:14 GMT; path=/", ".i0415.cn");

            Assert.Equal(2, cookies.Count);
            Assert.Equal("ABC", cookies["ASPSESSIONIDQQ"].Value);
            Assert.Equal("jz", cookies["jizhu"].Value);
            // Cookies without a domain attribute take the given domain and the path "/".
            Assert.All(cookies.Cast<System.Net.Cookie>(), c => Assert.Equal(".i0415.cn/", c.Domain + c.Path));
            // A null header gives an empty collection.
            Assert.Empty(new i0415Post().GetCookiesFromReponseHead(null, ".i0415.cn"));
            // A domain attribute is read as an attribute, not as a cookie of its own.
            Assert.Equal("42", new i0415Post().GetCookiesFromReponseHead("sid=42; domain=.i0415.cn; path=/", ".i0415.cn")["sid"].Value);
        }
    }
}
