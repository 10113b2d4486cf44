/*
 * The life cycle every site publisher follows. Start hands a publisher a list of listings and
 * what to do with them; the loop logs in through LoginProc when the session is new or has
 * lapsed, then runs PostHouseData, RefreshHouseData or DeleteHouseData for each listing. Each
 * of those ends in one continuation: ItemPostStop (done), PostNext (failed with a message) or
 * DoNext (the site gave no answer). A captcha pauses the chain until InputImageCodeCallback
 * carries it on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Openlab.Utils;
using Openlab.Utils.Html;

namespace HouseClient
{
    public enum HousePostAction { Post, Refresh, Delete }

    public class SiteUser
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public abstract class HousePostBase
    {
        HousePostAction action;
        IList<HouseData> houses;
        IList<string> refIds;
        int index;

        protected HousePostBase(Encoding encoding)
        {
            PostHelper = new HttpHelper(encoding);
        }

        protected HttpHelper PostHelper { get; private set; }
        protected string CurUrl { get; set; }
        public SiteUser CurrentSiteUser { get; set; }
        protected HouseData CurrentHouseData { get; private set; }
        /// <summary>The site's id of the listing being refreshed or deleted.</summary>
        protected string CurDataRefId { get; private set; }
        protected Random _ran = new Random();
        protected bool _isLogin;
        /// <summary>Name of a captcha-reading data file; no reader for it is to be had here.</summary>
        public string YzmFileName { get; set; }

        protected string DisplayName
        {
            get { return HouseGlobal.CurrentUser.DisplayName; }
        }

        protected string MobileNo
        {
            get { return HouseGlobal.CurrentUser.Mobile; }
        }

        Action<bool, string> loginCallback;

        /// <summary>
        /// Where LoginProc reports. Setting it starts a login, so _isLogin is cleared until the
        /// callback reports the outcome, which it records.
        /// </summary>
        protected Action<bool, string> LoginCallback
        {
            get
            {
                Action<bool, string> callback = loginCallback;
                return (ok, message) =>
                {
                    _isLogin = ok;
                    callback(ok, message);
                };
            }
            set
            {
                loginCallback = value;
                _isLogin = false;
            }
        }
        /// <summary>Shows a captcha to the user; the answer comes back through InputImageCodeCallback.</summary>
        public Action<InputImageCodeArgs> UserInputImageCode { get; set; }
        /// <summary>Closes (true) or re-opens (false, with a message) the captcha prompt.</summary>
        protected Action<bool, string> InputImageCodeCallbackHandler { get; set; }
        /// <summary>Hears each listing's outcome.</summary>
        public Action<HouseData, HousePostStatus> ItemCompleted { get; set; }
        /// <summary>Hears the end of the list.</summary>
        public Action Completed { get; set; }

        protected abstract void LoginProc();

        protected abstract void PostHouseData();

        protected virtual void RefreshHouseData()
        {
            PostNext(StringResource.NotSupported);
        }

        protected virtual void DeleteHouseData()
        {
            if (RemoteDeleteHouseData())
            {
                ItemPostStop(HousePostStatus.Create(true, string.Empty, CurDataRefId));
            }
            else
            {
                PostNext(StringResource.NotSupported);
            }
        }

        protected virtual bool RemoteDeleteHouseData()
        {
            return false;
        }

        /// <summary>Whether the session still holds; without a way to tell, a login lasts.</summary>
        public virtual bool CheckLogin()
        {
            return _isLogin;
        }

        /// <summary>True when the page at url shows marker.</summary>
        protected bool CheckLogin(string url, string marker)
        {
            string body = PostHelper.DownloadString(url, url);
            return !string.IsNullOrEmpty(body) && body.Contains(marker);
        }

        public virtual Image ReGetImageCode()
        {
            return null;
        }

        public virtual void ReGetImageCode(Action<Image> callback)
        {
            callback(ReGetImageCode());
        }

        public virtual void InputImageCodeCallback(string imageCode, Action<bool, string> callback)
        {
            callback(false, StringResource.NotSupported);
        }

        /// <summary>
        /// Asks the user for a captcha, as UserInputImageCode does: no captcha reader can be had,
        /// so the answer comes back through InputImageCodeCallback.
        /// </summary>
        protected void AutoYzmInfo(string title, Action<string> submit)
        {
            UserInputImageCode(new InputImageCodeArgs(this, ReGetImageCode(), title));
        }

        /// <summary>Posts one photo as fileFieldName with the given fields and returns the site's answer.</summary>
        protected string UploadImage(HouseImage image, Dictionary<string, string> fields, Dictionary<string, string> headers,
            string url, string referer, string fileFieldName, string contentType)
        {
            var page = new HousePostWebPage();
            if (fields != null)
            {
                foreach (KeyValuePair<string, string> field in fields)
                {
                    page.AddField(new TextField(field.Key, field.Value));
                }
            }
            page.AddField(new FileTextField(null, image, fileFieldName, contentType));
            string body = null;
            PostHelper.UploadImages(url, referer, page, headers, ref body);
            return body;
        }

        /// <summary>url made absolute against baseUrl; an empty url gives baseUrl.</summary>
        public static string GetContextUrl(string baseUrl, string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return baseUrl;
            }
            return new Uri(new Uri(baseUrl), url).ToString();
        }

        /// <summary>Runs action on each listing in turn; refresh and delete take the site's id from refIds.</summary>
        public void Start(HousePostAction action, IList<HouseData> houses, IList<string> refIds)
        {
            this.action = action;
            this.houses = houses;
            this.refIds = refIds;
            index = -1;
            Next();
        }

        void Next()
        {
            index++;
            if (index >= houses.Count)
            {
                if (Completed != null)
                {
                    Completed();
                }
                return;
            }
            CurrentHouseData = houses[index];
            CurDataRefId = refIds == null ? null : refIds[index];
            try
            {
                if (_isLogin && CheckLogin())
                {
                    RunItem();
                    return;
                }
                LoginCallback = OnLogin;
                LoginProc();
            }
            catch (Exception ex)
            {
                LogManager.Error("HousePostBase.Next", ex);
                PostNext(ex.Message);
            }
        }

        void OnLogin(bool ok, string message)
        {
            if (!ok)
            {
                PostNext(message);
                return;
            }
            RunItem();
        }

        void RunItem()
        {
            switch (action)
            {
                case HousePostAction.Refresh:
                    RefreshHouseData();
                    break;
                case HousePostAction.Delete:
                    DeleteHouseData();
                    break;
                default:
                    PostHouseData();
                    break;
            }
        }

        /// <summary>The site gave no answer: the listing fails and the next one follows.</summary>
        protected void DoNext()
        {
            PostNext(StringResource.NoAnswer);
        }

        /// <summary>The listing failed with message; the next one follows.</summary>
        protected void PostNext(string message)
        {
            HousePostStatus status = HousePostStatus.Create(false, null, null);
            status.Message = string.IsNullOrEmpty(message) ? StringResource.FormError : message;
            ItemPostStop(status);
        }

        /// <summary>Reports the listing's outcome and goes on with the next one.</summary>
        protected void ItemPostStop(HousePostStatus status)
        {
            if (ItemCompleted != null)
            {
                ItemCompleted(CurrentHouseData, status);
            }
            Next();
        }
    }
}
