/*
 * Computes all of one line's amounts in the constructor and exposes them as read-only properties.
 */
using System;

namespace Fendevo.NetCore.O3App.Shared.Utils
{
    /// <summary>
    /// 分录金额计算: 含税单价、数量、折扣率(%)、税率(%)、汇率 -> 单价、折扣额、金额、税额、价税合计及本位币金额
    /// </summary>
    public class CalculateAmount
    {
        public decimal FPRICE { get; }
        public decimal FTAXPRICE { get; }
        public decimal FTAXRATE { get; }
        public decimal FTAXAMOUNT { get; }
        public decimal FDISCOUNTRATE { get; }
        public decimal FDISCOUNT { get; }
        public decimal FAMOUNT { get; }
        public decimal FALLAMOUNT { get; }
        public decimal FTAXAMOUNT_LC { get; }
        public decimal FAMOUNT_LC { get; }
        public decimal FALLAMOUNT_LC { get; }

        /// <param name="amountDigits">金额小数位</param>
        /// <param name="amountLcDigits">本位币金额小数位</param>
        /// <param name="priceDigits">单价小数位</param>
        public CalculateAmount(decimal taxPrice, decimal qty, decimal discountRate, decimal taxRate, decimal exchangeRate, int amountDigits, int amountLcDigits, int priceDigits)
        {
            // Example: taxPrice 113, qty 2, discount 10, tax 13, exchange 7 and two amount digits
            // give rate 1.13 and FPRICE 100. Gross is 226, FDISCOUNT 22.60, FALLAMOUNT 203.40,
            // FAMOUNT 180.00 and FTAXAMOUNT 23.40. The local-currency values are 1423.80, 1260.00
            // and 163.80.
            decimal rate = 1 + taxRate / 100;
            FTAXPRICE = taxPrice;
            FTAXRATE = taxRate;
            FDISCOUNTRATE = discountRate;
            // The unit price is derived before the discount, so it excludes tax but not discount.
            // A tax rate of -100 makes rate zero, and the division then throws
            // DivideByZeroException.
            FPRICE = Math.Round(taxPrice / rate, priceDigits, MidpointRounding.AwayFromZero);
            decimal gross = taxPrice * qty;
            FDISCOUNT = Math.Round(gross * discountRate / 100, amountDigits, MidpointRounding.AwayFromZero);
            FALLAMOUNT = Math.Round(gross - FDISCOUNT, amountDigits, MidpointRounding.AwayFromZero);
            FAMOUNT = Math.Round(FALLAMOUNT / rate, amountDigits, MidpointRounding.AwayFromZero);
            // Tax is taken by subtraction, so amount plus tax always equals the total exactly
            // despite rounding; the local-currency pair below works the same way.
            FTAXAMOUNT = FALLAMOUNT - FAMOUNT;
            FALLAMOUNT_LC = Math.Round(FALLAMOUNT * exchangeRate, amountLcDigits, MidpointRounding.AwayFromZero);
            FAMOUNT_LC = Math.Round(FAMOUNT * exchangeRate, amountLcDigits, MidpointRounding.AwayFromZero);
            FTAXAMOUNT_LC = FALLAMOUNT_LC - FAMOUNT_LC;
        }
    }
}
