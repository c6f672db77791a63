/*
 * Truncates toward zero: 3.9 gives 3 and -3.9 gives -3; values outside the int range throw
 * OverflowException.
 */
namespace Fendevo.NetCore.O3App.Shared
{
    public static class DecimalExt
    {
        /// <summary>
        /// 截去小数部分转为整数
        /// </summary>
        public static int ToInt32(decimal value)
        {
            return decimal.ToInt32(value);
        }
    }
}
