/*
 * DongguanTaofw driven through its work loop against the stand-in www/user.tao0769.com.
 */
using System.IO;
using System.Linq;
using HouseClient;
using SiteStubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Posts a sale and a rental through DongguanTaofw against the stub site and reads each stored
    /// listing back from the shared fixture. The tests check the fields sent, the photo slots, and
    /// the reported id and link. They also check that a wrong password or a refused listing stores
    /// nothing and reports the site's own text.
    /// </summary>
    [Collection("stub")]
    public class DongguanTaofwTests
    {
        readonly DongguanTaofwSite site;

        public DongguanTaofwTests(StubFixture fixture)
        {
            site = fixture.Server.Site<DongguanTaofwSite>();
        }

        [Fact]
        public void PostsSaleWithAtMostSixPhotos()
        {
            HouseData sale = Drive.Examples()[0];
            // The photo list is doubled and one more copy of the first photo is added, giving more
            // photos than the six slots the site takes.
            var photos = sale.AllImages.ToList();
            sale.AllImages.AddRange(photos);
            sale.AllImages.Add(photos[0]);
            int files = site.Files.Count;

            HousePostStatus r = Assert.Single(Drive.Post(Drive.Publisher<DongguanTaofw>(), sale));

            Assert.True(r.Success, r.Message);
            Listing stored = site.ListOf(StubFixture.User, "sale")[0];
            Assert.Equal(stored.Id.ToString(), r.Id);
            Assert.Equal("http://www.tao0769.com/html/house/" + r.Id + ".html", r.Url);
            Assert.Equal("阳光小区三室两厅精装修南北通透", stored["title"]);
            Assert.Equal("莞城区", stored["quyu"]);
            Assert.Equal("阳光小区", stored["xiaoqu"]);
            Assert.Equal("85", stored["price"]);
            Assert.Equal("万元/套", stored["danwei"]);
            Assert.Equal("3", stored["shi"]);
            Assert.Equal("18", stored["zlouceng"]);
            Assert.Equal("2008", stored["niandai"]);
            Assert.Equal("精装", stored["zhuangxiu"]);
            Assert.Equal("南北", stored["chaoxiang"]);
            // peizhi is a multi-value field, holding one value per ticked facility.
            Assert.Equal(new[] { "宽带", "暖气", "天然气" }, stored.Fields.GetValues("peizhi"));
            Assert.Equal("房子采光好，交通便利，拎包入住。", stored["content"]);
            // The slots are read in upload order: pic5 gets the first photo and pic the second, as
            // the byte checks here and in the rental test show.
            string[] pics = new[] { "pic5", "pic", "pic1", "pic2", "pic3", "pic4" }.Select(n => stored[n]).ToArray();
            Assert.All(pics, p => Assert.True(site.Files.ContainsKey(p), p));
            // Repeated photos are still uploaded as separate files, so six distinct paths and
            // exactly six new files are expected.
            Assert.Equal(6, pics.Distinct().Count());
            Assert.Equal(files + 6, site.Files.Count);
            Assert.Equal(File.ReadAllBytes(photos[1].LocalImage), site.Files[stored["pic"]].Data);
        }

        [Fact]
        public void PostsRentalWithPhotos()
        {
            HouseData rent = Drive.Examples()[1];
            // The stored district follows Wymc, so setting it here checks that the district is
            // taken from that field.
            rent.Wymc = "东城区";

            HousePostStatus r = Assert.Single(Drive.Post(Drive.Publisher<DongguanTaofw>(), rent));

            Assert.True(r.Success, r.Message);
            Listing stored = site.ListOf(StubFixture.User, "zf")[0];
            Assert.Equal(stored.Id.ToString(), r.Id);
            Assert.Equal("http://www.tao0769.com/html/house/" + r.Id + ".html", r.Url);
            Assert.Equal("幸福花园两室一厅整租家电齐全", stored["title"]);
            Assert.Equal("东城区", stored["quyu"]);
            Assert.Equal("2500", stored["price"]);
            Assert.Equal("押一付三", stored["fukuan"]);
            Assert.Equal("高层", stored["leixing"]);
            Assert.Equal("中装", stored["zhuangxiu"]);
            Assert.Equal("南", stored["chaoxiang"]);
            Assert.Equal(new[] { "床", "空调", "热水器", "宽带" }, stored.Fields.GetValues("peizhi"));
            Assert.Equal(File.ReadAllBytes(rent.AllImages[0].LocalImage), site.Files[stored["pic5"]].Data);
            Assert.Equal(File.ReadAllBytes(rent.AllImages[1].LocalImage), site.Files[stored["pic"]].Data);
            // A photo slot with no photo is still sent, with an empty value.
            Assert.Equal("", stored["pic1"]);
        }

        [Fact]
        public void WrongPasswordIsReportedWithTheSiteReason()
        {
            int count = site.Listings.Count;

            // A wrong password must end with the site's own reason and leave the listing count
            // unchanged.
            HousePostStatus r = Assert.Single(Drive.Post(Drive.Publisher<DongguanTaofw>("wrong"), Drive.Examples()[0]));

            Assert.False(r.Success);
            Assert.Equal("密码错误，请重新输入！", r.Message);
            Assert.Equal(count, site.Listings.Count);
        }

        [Fact]
        public void RefusedListingIsReportedWithTheSiteError()
        {
            HouseData sale = Drive.Examples()[0];
            sale.AreaName = "";
            int count = site.Listings.Count;

            HousePostStatus r = Assert.Single(Drive.Post(Drive.Publisher<DongguanTaofw>(), sale));

            Assert.False(r.Success);
            Assert.Equal("请填写小区地址！", r.Message);
            // A refused listing reports no id as well as no success.
            Assert.Null(r.Id);
            Assert.Equal(count, site.Listings.Count);
        }
    }
}
