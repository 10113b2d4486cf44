/*
 * XjfcPost against the stand-in www.xjfc.com.cn: posting with photos, refresh, delete, session reuse
 * and the site's refusals, through the publisher's work loop.
 */
using System.Linq;
using HouseClient;
using SiteStubs;
using Xunit;

namespace Tests
{
    [Collection("stub")]
    public class XjfcTests
    {
        /// <summary>
        /// The message the site gives for an id it does not hold, used in the refresh and session
        /// tests.
        /// </summary>
        const string Unknown = "该房源不存在或已被删除！";
        readonly StubFixture fixture;
        readonly XjfcSite site;

        public XjfcTests(StubFixture fixture)
        {
            this.fixture = fixture;
            site = fixture.Server.Site<XjfcSite>();
        }

        /// <summary>
        /// Each call loads a fresh copy of the sale; dropping its images keeps posts that don't
        /// test photos free of uploads.
        /// </summary>
        static HouseData Sale(bool photos)
        {
            HouseData sale = Drive.Examples()[0];
            if (!photos)
            {
                sale.AllImages.Clear();
            }
            return sale;
        }

        [Fact]
        public void PostsSaleAndRentalWithPhotos()
        {
            var houses = Drive.Examples();
            // A floor-plan image made from the sale's first file is added to the rental, so that
            // both listings carry all three image kinds checked further down.
            houses[1].AllImages.Insert(0, new HouseImage { LocalImage = houses[0].AllImages[0].LocalImage, ImageType = HouseImageEnum.HxTu });

            var results = Drive.Post(Drive.Publisher<XjfcPost>(), houses[0], houses[1]);

            Assert.Equal(2, results.Count);
            // Index 0 of each list is taken as the listing just posted.
            Listing sale = site.ListOf(StubFixture.User, "esf")[0], rent = site.ListOf(StubFixture.User, "rent")[0];
            Assert.True(results[0].Success, results[0].Message);
            Assert.Equal(sale.Id.ToString(), results[0].Id);
            Assert.Equal("http://www.xjfc.com.cn/acs/" + sale.Id + ".htm", results[0].Url);
            Assert.True(results[1].Success, results[1].Message);
            Assert.Equal(rent.Id.ToString(), results[1].Id);
            Assert.Equal("http://www.xjfc.com.cn/acs/" + rent.Id + ".htm", results[1].Url);

            Assert.Equal("阳光小区三室两厅精装修南北通透", sale["input_y_str_TITLE"]);
            Assert.Equal("85", sale["input_y_num_PRICE"]);
            // The estate code field must be filled from the estate name; an estate the site
            // doesn't know is refused, as UnknownEstateRefused shows.
            Assert.Equal("991001", sale["input_n_str_PROJCODE"]);
            Assert.Equal("天山区", sale["input_y_str_DISTRICT"]);
            Assert.Equal("高层", sale["purpose"]);
            Assert.Equal("有房产证,有土地证", sale["houseqz"]);
            Assert.Equal("南北", sale["input_n_str_FORWARD"]);
            Assert.Equal("天然气", sale["BaseService"]);
            // Only the first ten characters of the rental title are compared.
            Assert.Equal("幸福花园两室一厅整租", rent["input_y_str_TITLE"].Substring(0, 10));
            Assert.Equal("2500", rent["input_y_num_PRICE"]);
            Assert.Equal("沙依巴克区", rent["input_y_str_DISTRICT"]);
            Assert.Equal("整租", rent["input_n_str_LEASESTYLE"]);
            foreach (Listing l in new[] { sale, rent })
            {
                foreach (string kind in new[] { "input_imghx", "input_imgsr", "input_imgwj" })
                {
                    // Image fields may carry a "--," prefix, which is removed to get the key of
                    // the uploaded file.
                    Assert.True(site.Files.ContainsKey(l[kind].Replace("--,", "")), kind + " = " + l[kind]);
                }
            }
        }

        [Fact]
        public void RefreshesAndDeletesPostedListing()
        {
            var publisher = Drive.Publisher<XjfcPost>();
            HouseData sale = Sale(false);
            string id = Drive.Post(publisher, sale)[0].Id;

            // Ids pair with houses by position; "999" was never posted, so only the first refresh
            // can succeed.
            var refreshed = Drive.Run(publisher, HousePostAction.Refresh, new[] { sale, sale }, new[] { id, "999" });
            Assert.True(refreshed[0].Success);
            Assert.Equal("刷新成功", refreshed[0].Url);
            // A successful refresh stamps the stored listing.
            Assert.NotNull(site.Find(StubFixture.User, id).Refreshed);
            Assert.False(refreshed[1].Success);
            Assert.Equal(Unknown, refreshed[1].Message);

            // The same id twice: the first delete removes the listing, so the second finds nothing
            // and fails.
            var deleted = Drive.Run(publisher, HousePostAction.Delete, new[] { sale, sale }, new[] { id, id });
            Assert.True(deleted[0].Success);
            Assert.Equal("删除成功", deleted[0].Url);
            Assert.Null(site.Find(StubFixture.User, id));
            Assert.False(deleted[1].Success);
            Assert.Equal("删除失败", deleted[1].Message);
        }

        [Fact]
        public void SecondActionReusesLiveSession()
        {
            var publisher = Drive.Publisher<XjfcPost>();
            var sale = new[] { Sale(false) };
            var ids = new[] { "999" };
            // This first refresh makes the login; the unknown id still gets the site's "not found"
            // answer, which shows the session was accepted.
            Assert.Equal(Unknown, Drive.Run(publisher, HousePostAction.Refresh, sale, ids)[0].Message);

            // A wrong password cannot matter while the session holds: no new login is made.
            publisher.CurrentSiteUser.Password = "wrong";
            // Getting the same answer with a wrong password proves that no login was attempted.
            Assert.Equal(Unknown, Drive.Run(publisher, HousePostAction.Refresh, sale, ids)[0].Message);

            // Once the site has dropped the session, the publisher logs in again (else: 请先登录！).
            fixture.Server.EndSessions();
            // The correct password is needed again because the site has dropped the session and a
            // new login must follow.
            publisher.CurrentSiteUser.Password = StubFixture.Password;
            Assert.Equal(Unknown, Drive.Run(publisher, HousePostAction.Refresh, sale, ids)[0].Message);
        }

        [Fact]
        public void WrongPasswordReportsErrormsg()
        {
            int count = site.Listings.Count;
            var results = Drive.Post(Drive.Publisher<XjfcPost>("bad"), Sale(false));
            Assert.False(results.Single().Success);
            Assert.Equal("密码错误，请重新输入！", results[0].Message);
            // A failed login must leave the site's listing count unchanged.
            Assert.Equal(count, site.Listings.Count);
        }

        [Fact]
        public void UnknownEstateRefused()
        {
            int count = site.Listings.Count;
            HouseData sale = Sale(true);
            // An estate name the stub doesn't know is refused with the site's alert, and nothing
            // is stored.
            sale.AreaName = "无名小区";
            var results = Drive.Post(Drive.Publisher<XjfcPost>(), sale);
            Assert.False(results.Single().Success);
            Assert.Equal("请确正输入小区名称！", results[0].Message);
            Assert.Equal(count, site.Listings.Count);
        }

        [Fact]
        public void RefusedListingReportsSiteAlert()
        {
            int count = site.Listings.Count;
            HouseData sale = Sale(false);
            // An empty title makes the site refuse, and its alert becomes the message.
            sale.Title = "";
            var results = Drive.Post(Drive.Publisher<XjfcPost>(), sale);
            Assert.False(results.Single().Success);
            Assert.Equal("请填写房源标题！", results[0].Message);
            Assert.Equal(count, site.Listings.Count);
        }
    }
}
