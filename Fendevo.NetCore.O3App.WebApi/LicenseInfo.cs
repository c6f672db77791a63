/*
 * Holds one decoded license: customer, user limit, issue and expiry dates, the matched machine
 * serial, and a mode string. It also has two derived properties for display and for checking
 * whether a license is present.
 */
using System;


namespace Fendevo.NetCore.O3App.WebApi
{
    /// <summary>
    /// 授权信息类
    /// </summary>
    class LicenseInfo
    {
        public LicenseInfo()
        { }
        /// <summary>
        /// 客户名称
        /// </summary>
        public string CustomerName
        {
            get;
            set;
        }
        /// <summary>
        /// 用于传递错误信息
        /// </summary>
        public string ErrType
        {
            get;
            set;
        }

        public bool HaveLicense
        {
            get
            {
                // SerialNumber is filled only when the machine key extracted from the license
                // matches the expected one. An empty value therefore means that no valid license
                // was found.
                if (string.IsNullOrEmpty(SerialNumber))
                    return false;
                else
                    return true;
            }
        }
        /// <summary>
        /// 授权使用天数 DateTime:=2004-12-30
        /// </summary>
        public DateTime LicenseDays
        {

            get;
            set;
        }

        public string LicenseString
        {
            get
            {
                // A license counts as lifetime only when the expiry is exactly 100 years after the
                // issue date. Any other date is shown with ToLongDateString, which follows the
                // current culture.
                if (SerialDate.AddYears(100) == LicenseDays)
                {
                    return "终身使用";
                }
                else
                {
                    return LicenseDays.ToLongDateString();
                }
            }
        }
        /// <summary>
        /// 最大用户数
        /// </summary>
        public int MaxUsers
        {
            get;
            set;
        }
        /// <summary>
        /// 授权日
        /// </summary>
        public DateTime SerialDate
        {

            get;
            set;
        }
        public string SerialNumber
        {
            get; set;
        }

        public string SoftMode
        {
            get;
            set;
        }
    };
}
