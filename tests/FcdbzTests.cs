/*
 * XJFcdbzPost against the www.fcdbz.com stand-in: the login captcha, sale and rental posts with
 * photos and the posting captcha, session reuse, re-login after the session ends, wrong password.
 * Each post waits 10 s in the publisher before its captcha, so posts are kept few.
 */
using System.Collections.Generic;
using System.Linq;
using HouseClient;
using SiteStubs;
using Xunit;

namespace Tests
{
    [Collection("stub")]
    public class FcdbzTests
    {
        const string Login = "请输入登录验证码", Publish = "请输入发布验证码";
        readonly StubFixture fixture;
        readonly FcdbzSite site;

        public FcdbzTests(StubFixture fixture)
        {
            this.fixture = fixture;
            site = fixture.Server.Site<FcdbzSite>();
        }

        XJFcdbzPost Publisher(List<string> prompts, string password = StubFixture.Password)
        {
            var publisher = Drive.Publisher<XJFcdbzPost>(password);
            // A prompt without an image is recorded as no image instead of its title, so it fails
            // any check on the prompt sequence.
            publisher.UserInputImageCode = args => prompts.Add(args.Image == null ? "no image" : args.Title);
            return publisher;
        }

        // Answers the open prompt and returns what the prompt was told (ok, message).
        static KeyValuePair<bool, string> Answer(HousePostBase publisher, string code)
        {
            // told is read right after the call, so it keeps false and no answer unless the
            // callback runs before InputImageCodeCallback returns.
            var told = new KeyValuePair<bool, string>(false, "no answer");
            publisher.InputImageCodeCallback(code, (ok, msg) => told = new KeyValuePair<bool, string>(ok, msg));
            return told;
        }

        Listing Stored(HousePostStatus status)
        {
            Assert.True(status.Success, status.Message);
            // Listings are matched by id over the whole site, because other tests in the
            // collection add listings too.
            Listing listing = site.Listings.Single(l => l.Id.ToString() == status.Id);
            // The link uses the listing's kind as its folder: sale for sales, let for rentals.
            Assert.Equal("http://www.fcdbz.com/" + listing.Kind + "/" + status.Id + ".jhtml", status.Url);
            return listing;
        }

        [Fact]
        public void LoginCaptcha_WrongCodeKeepsPrompt_NewImage_RightCodeAccepted()
        {
            var prompts = new List<string>();
            var publisher = Publisher(prompts);
            var results = Drive.Post(publisher, Drive.Examples()[0]);
            Assert.Equal(new[] { Login }, prompts);

            // The wrong login code is refused with 验证码错误, and no new prompt is raised.
            Assert.Equal(new KeyValuePair<bool, string>(false, "验证码错误"), Answer(publisher, "0000"));
            Assert.Empty(results);
            Assert.Equal(new[] { Login }, prompts);

            System.Drawing.Image image = null;
            publisher.ReGetImageCode(img => image = img);
            Assert.NotNull(image);
            // The wrong try used up the first code, so only the new image's code can log in.
            Assert.True(Answer(publisher, fixture.Server.LastCaptcha).Key);
            Assert.Equal(new[] { Login, Publish }, prompts);
            Assert.Empty(results);
        }

        [Fact]
        public void PostsSaleThenRental_WithPhotos_SecondPostReusesSession()
        {
            var houses = Drive.Examples();
            var prompts = new List<string>();
            var publisher = Publisher(prompts);
            int files = site.Files.Count;

            var sale = Drive.Post(publisher, houses[0]);
            Assert.True(Answer(publisher, fixture.Server.LastCaptcha).Key);
            Assert.Equal(new[] { Login, Publish }, prompts);
            // The posting captcha is refused the same way, and the sale stays unposted until a
            // fresh image's code is given.
            Assert.Equal(new KeyValuePair<bool, string>(false, "验证码错误"), Answer(publisher, "0000"));
            Assert.Empty(sale);
            publisher.ReGetImageCode(img => Assert.NotNull(img));
            Assert.True(Answer(publisher, fixture.Server.LastCaptcha).Key);
            Listing stored = Stored(sale.Single());
            Assert.Equal("sale", stored.Kind);
            Assert.Equal(houses[0].Title, stored["secondHouseSale.title"]);
            Assert.Equal("85", stored["secondHouseSale.totalPrice"]);
            Assert.Equal("阳光小区", stored["secondHouseSale.houseName"]);
            // The community came from the autocomplete: its district, path and address.
            Assert.Equal("11", stored["secondHouseSale.region.id"]);
            Assert.Equal("11,1101", stored["path"]);
            Assert.Equal("人民路88号", stored["secondHouseSale.address"]);
            Assert.Equal("三室二厅", stored["secondHouseSale.houseType"]);
            // Traffic 近地铁,学区房 is split into the 特色 row's tags.
            Assert.Equal("近地铁", stored["tag1"]);
            Assert.Equal("学区房", stored["tag2"]);
            // 30% down; the rest over 240 monthly instalments at 0.5458% a month.
            Assert.Equal("25", stored["secondHouseSale.downPayment"]);
            Assert.Equal("4453", stored["secondHouseSale.monthPay"]);
            Assert.True(site.Files.ContainsKey(stored["secondHouseSale.attachmenta"]));
            // The sale added three files. The rental below adds two more, giving five in all.
            Assert.Equal(files + 3, site.Files.Count);

            // The live session is reused: the only prompt is the posting captcha.
            prompts.Clear();
            var rent = Drive.Post(publisher, houses[1]);
            Assert.Equal(new[] { Publish }, prompts);
            Assert.True(Answer(publisher, fixture.Server.LastCaptcha).Key);
            stored = Stored(rent.Single());
            Assert.Equal("let", stored.Kind);
            Assert.Equal(houses[1].Title, stored["houseLet.title"]);
            Assert.Equal("2500", stored["houseLet.rent"]);
            Assert.Equal("幸福花园", stored["houseLet.houseName"]);
            Assert.Equal("12,1203", stored["path"]);
            Assert.Equal("整租", stored["houseLet.rentType"]);
            Assert.Equal("床,空调,热水器,宽带", stored["houseLet.facilities"]);
            // The rental's photo is also checked under the secondHouseSale.attachmenta name.
            Assert.True(site.Files.ContainsKey(stored["secondHouseSale.attachmenta"]));
            Assert.Equal(files + 5, site.Files.Count);
        }

        [Fact]
        public void SessionEndedBeforeSubmit_LogsInAgainAndPosts()
        {
            var house = Drive.Examples()[1];
            var prompts = new List<string>();
            var publisher = Publisher(prompts);
            var results = Drive.Post(publisher, house);
            Assert.True(Answer(publisher, fixture.Server.LastCaptcha).Key);
            Assert.Equal(new[] { Login, Publish }, prompts);

            fixture.Server.EndSessions();
            // The posting code is still accepted after the sessions end. The publisher then opens
            // a new login prompt, and results stay empty until both codes are answered again.
            Assert.True(Answer(publisher, fixture.Server.LastCaptcha).Key);
            Assert.Equal(new[] { Login, Publish, Login }, prompts);
            Assert.Empty(results);
            Assert.True(Answer(publisher, fixture.Server.LastCaptcha).Key);
            Assert.Equal(new[] { Login, Publish, Login, Publish }, prompts);
            Assert.True(Answer(publisher, fixture.Server.LastCaptcha).Key);
            Assert.Equal(house.Title, Stored(results.Single())["houseLet.title"]);
        }

        [Fact]
        public void WrongPassword_ReportsSiteReason()
        {
            var prompts = new List<string>();
            var publisher = Publisher(prompts, "wrong-password");
            int count = site.Listings.Count;
            var results = Drive.Post(publisher, Drive.Examples()[0]);
            // The login code is accepted, yet the site's reason is reported and no posting prompt
            // follows.
            Assert.True(Answer(publisher, fixture.Server.LastCaptcha).Key);
            HousePostStatus status = results.Single();
            Assert.False(status.Success);
            Assert.Equal("用户名或密码错误", status.Message);
            Assert.Equal(new[] { Login }, prompts);
            Assert.Equal(count, site.Listings.Count);
        }
    }
}
