using System.Linq;
using HouseClient;
using SiteStubs;
using Xunit;

namespace Tests
{
    [Collection("stub")]
    public class NxsqTests
    {
        readonly StubFixture fixture;
        readonly NxsqSite site;

        public NxsqTests(StubFixture fixture)
        {
            this.fixture = fixture;
            site = fixture.Server.Site<NxsqSite>();
        }

        [Fact]
        public void PostsSaleAndRentalWithPhotos()
        {
            var houses = Drive.Examples();
            // The two houses are passed as params, so they run in one loop with one login.
            var results = Drive.Post(Drive.Publisher<NxsqPost>(), houses[0], houses[1]);

            Assert.Equal(2, results.Count);
            Listing sell = site.ListOf(StubFixture.User, "sell").First();
            Listing rent = site.ListOf(StubFixture.User, "cz").First();
            Assert.True(results[0].Success, results[0].Message);
            Assert.Equal("http://www.nxsq.com/esf/view_shou.asp?id=" + sell.Id, results[0].Url);
            Assert.Equal(sell.Id.ToString(), results[0].Id);
            Assert.True(results[1].Success, results[1].Message);
            Assert.Equal("http://www.nxsq.com/esf/view_zu.asp?id=" + rent.Id, results[1].Url);
            Assert.Equal(rent.Id.ToString(), results[1].Id);

            // the sale form as the publisher filled it
            Assert.Equal("天山区|阳光小区|120|85|精装|砖混|产权|2008|南北|3|2|1|5|18|无双税|1",
                string.Join("|", new[] { "quyu", "xiaoqu", "mianji", "jiage", "zhuangxiu", "jiegou", "chanquan", "niandai",
                    "chaoxiang", "shi", "ting", "wei", "louceng", "zongceng", "shuifei", "ifimg" }.Select(n => sell[n])));
            Assert.Equal(houses[0].ContentText.Trim(), sell["beizhu"]);
            Assert.Equal("王经理", sell["people"]);
            Assert.Equal("13900000000", sell["phone"]);
            // esfpic lists the uploaded files separated by '|': three for the sale example, two
            // for the rental (checked further down), each a key in the stub's files.
            string[] pics = sell["esfpic"].Split('|');
            Assert.Equal(3, pics.Length);
            Assert.All(pics, p => Assert.True(site.Files.ContainsKey(p)));

            // the rental form: rent and payment sit in the area row, fitment in the type row
            Assert.Equal("沙依巴克区|幸福花园|80|2500|季付|中装|2012|南|2|1|1|3|6",
                string.Join("|", new[] { "quyu", "xiaoqu", "mianji", "zujin", "fukuan", "zhuangxiu", "niandai", "chaoxiang",
                    "shi", "ting", "wei", "louceng", "zongceng" }.Select(n => rent[n])));
            Assert.Equal(2, rent["esfpic"].Split('|').Length);

            // the login claimed the day's bonus
            Assert.Contains(site.BonusClaimed, k => k.StartsWith(StubFixture.User + "/"));
        }

        [Fact]
        public void SecondPostReusesSessionAndLogsInAgainOnceEnded()
        {
            var houses = Drive.Examples();
            var publisher = Drive.Publisher<NxsqPost>();
            Assert.True(Drive.Post(publisher, houses[0])[0].Success);
            // Read after the first post, so that the second post can be shown to add no login.
            int logins = site.Logins;

            var second = Drive.Post(publisher, houses[1]);
            Assert.True(second[0].Success, second[0].Message);
            // An unchanged count means the second post reused the live session.
            Assert.Equal(logins, site.Logins);
            Assert.Equal(site.ListOf(StubFixture.User, "cz").First().Id.ToString(), second[0].Id);

            fixture.Server.EndSessions();
            var third = Drive.Post(publisher, houses[0]);
            Assert.True(third[0].Success, third[0].Message);
            // Ending the sessions forces exactly one new login.
            Assert.Equal(logins + 1, site.Logins);
            Assert.Equal(site.ListOf(StubFixture.User, "sell").First().Id.ToString(), third[0].Id);
        }

        [Fact]
        public void WrongPasswordReportsSiteMessage()
        {
            int stored = site.Listings.Count;
            var results = Drive.Post(Drive.Publisher<NxsqPost>("wrong"), Drive.Examples()[0]);

            Assert.False(results[0].Success);
            Assert.Equal("密码错误，请重新输入！", results[0].Message);
            // A failed result leaves Url null; the refusal test below checks that Id stays null
            // too.
            Assert.Null(results[0].Url);
            Assert.Equal(stored, site.Listings.Count);
        }

        [Fact]
        public void RefusedListingReportsSiteMessage()
        {
            var house = Drive.Examples()[0];
            // An empty estate name makes the site refuse the listing, and its alert text becomes
            // the message.
            house.AreaName = "";
            int stored = site.Listings.Count;
            var results = Drive.Post(Drive.Publisher<NxsqPost>(), house);

            Assert.False(results[0].Success);
            Assert.Equal("请填写小区名称！", results[0].Message);
            Assert.Null(results[0].Id);
            Assert.Equal(stored, site.Listings.Count);
        }
    }
}
