/*
 * The listing model the publishers read: one house for sale or rent, its parts and its photos.
 * Plain settable properties, so that a listings file can be read with XmlSerializer.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace HouseClient
{
    /// <summary>
    /// Sale and SaleInfo are the same value as Sell, so a test against any of the three matches the
    /// same listings; Rent is the only other value.
    /// </summary>
    public enum HouseDataType { Sell, Sale = Sell, SaleInfo = Sell, Rent }

    /// <summary>
    /// Whole is the same value as Rent_ZhengZu, which is also the default when a file leaves the
    /// rent type out; RentTypeString tests only for Hezu, so every other value reads as 整租.
    /// </summary>
    public enum RentType { Rent_ZhengZu, Whole = Rent_ZhengZu, Hezu }

    /// <summary>
    /// The order of values matters. Room/BaseHouse is 0, Villa 1, Shop 2, Office/OfficeBuilding 3,
    /// then Factory 4 up to OtherCommunity 7. IsOtherHouse compares against Office, so inserting or
    /// moving a member changes which listings count as other.
    /// </summary>
    public enum HouseDataSubType { Room, BaseHouse = Room, Villa, Shop, Office, OfficeBuilding = Office, Factory, Warehouse, Parking, OtherCommunity }

    public enum HouseImageEnum { HxTu, ShiTu, WaiJingTu }

    /// <summary>
    /// Every nested part and the photo list is created with the object, so code can read a value
    /// like RentData.Payment.PayNum without null checks. A listing file that leaves those elements
    /// out still gets empty parts.
    /// </summary>
    public class HouseData
    {
        public HouseDataType DataType { get; set; }
        public HouseDataSubType SubType { get; set; }
        public string SubTypeName { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        /// <summary>District.</summary>
        public string Wymc { get; set; }
        /// <summary>Business area.</summary>
        public string CommName { get; set; }
        /// <summary>Community.</summary>
        public string AreaName { get; set; }
        public string Address { get; set; }
        public double Price { get; set; }
        public double BuildArea { get; set; }
        public double UseArea { get; set; }
        public int HouseAge { get; set; }
        public int HouseAgeShort { get; set; }
        public string HouseOri { get; set; }
        public string ShortHouseOri { get; set; }
        public string BuildType { get; set; }
        public string Jzjg { get; set; }
        public string Jyxz { get; set; }
        public string JZWX { get; set; }
        public string Privilege { get; set; }
        public string Traffic { get; set; }
        public string ShortFitmentType { get; set; }
        /// <summary>毛, 简, 中, 精 or 豪.</summary>
        public string ShortGanjiFitmentType { get; set; }
        /// <summary>是 when the house is let now.</summary>
        public string IsRent { get; set; }
        public bool IsOverFiveYear { get; set; }
        /// <summary>
        /// Defaults to zero rooms, offices and toilets when the file has no HouseType element.
        /// </summary>
        public HouseType HouseType { get; set; } = new HouseType();
        public HouseFloor HouseFloor { get; set; } = new HouseFloor();
        public HouseRentData RentData { get; set; } = new HouseRentData();
        public HouseShopData ShopData { get; set; } = new HouseShopData();
        public HouseOfficeData OfficeData { get; set; } = new HouseOfficeData();
        public HouseVillaData VillaData { get; set; } = new HouseVillaData();
        /// <summary>
        /// Starts as an empty list, so code that walks the photos works on listings without any.
        /// </summary>
        public List<HouseImage> AllImages { get; set; } = new List<HouseImage>();

        /// <summary>Content without its markup.</summary>
        [XmlIgnore]
        public string ContentText
        {
            // A null Content gives an empty string. For example, "<p>两室&amp;一厅</p>" becomes
            // "两室&一厅".
            get { return HouseHelper.Instance.GetInnerText(Content); }
        }

        /// <summary>Any kind but a home, a villa, a shop or an office.</summary>
        [XmlIgnore]
        public bool IsOtherHouse
        {
            // This depends on the enum's order: Factory, Warehouse, Parking and OtherCommunity
            // give true. BaseHouse and OfficeBuilding share values with Room and Office, so they
            // give false.
            get { return SubType > HouseDataSubType.Office; }
        }
    }

    public class HouseType
    {
        public int RoomCount { get; set; }
        public int OfficeCount { get; set; }
        public int ToiletCount { get; set; }
    }

    public class HouseFloor
    {
        public int ProFloor { get; set; }
        public int FloorNum { get; set; }
    }

    public class HouseRentData
    {
        public RentType RentType { get; set; }
        /// <summary>Comma-separated facilities.</summary>
        public string HouseHave { get; set; } = string.Empty;
        public HousePayment Payment { get; set; } = new HousePayment();

        [XmlIgnore]
        public string RentTypeString
        {
            // Hezu is the only value that yields 合租.
            get { return RentType == RentType.Hezu ? "合租" : "整租"; }
        }
    }

    public class HousePayment
    {
        /// <summary>Months paid at once.</summary>
        public int PayNum { get; set; }
        /// <summary>Months of deposit.</summary>
        public int DepositNum { get; set; }

        /// <summary>押N付M in Chinese numerals, e.g. 押一付三.</summary>
        public string ToUpperString()
        {
            // Deposit comes first and payment second. DepositNum 1 and PayNum 3 give 押一付三. Values
            // below zero or above 99 come out as plain digits, as in 押一付120.
            return "押" + Openlab.Utils.Html.CrawlHelper.ConvertIntToUpper(DepositNum) + "付" + Openlab.Utils.Html.CrawlHelper.ConvertIntToUpper(PayNum);
        }
    }

    public class HouseShopData
    {
        public string Type { get; set; }
        /// <summary>
        /// Empty rather than null when the file leaves it out; Type has no such default and stays
        /// null.
        /// </summary>
        public string BaseService { get; set; } = string.Empty;
    }

    public class HouseOfficeData
    {
        public string Type { get; set; }
        public string BaseService { get; set; } = string.Empty;
    }

    public class HouseVillaData
    {
        public string HaveList { get; set; } = string.Empty;
    }

    public class HouseImage
    {
        /// <summary>
        /// After Listings.Load this is a full path. The file is resolved against the listing file's
        /// folder. FileTextField sends this path as the field value.
        /// </summary>
        public string LocalImage { get; set; }
        public HouseImageEnum ImageType { get; set; }
    }
}
