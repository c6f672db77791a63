/*
 * Defines a print configuration contract that holds a list of detail entries, plus shared status
 * constants for responses.
 */
using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    public interface IBluetoothPrintConfig
    {
        public List<IBluetoothPrintDetailConfig> ConfigDetails { get; set; }
    }

    public static class RetStatus
    {
        /// <summary>
        /// These string codes are separate from the integer Success and Failure values below.
        /// </summary>
        public const string OKStatus = "100";
        public const string NGStatus = "200";
        /// <summary>
        /// RetMessage.Status: 1 成功, 0 失败
        /// </summary>
        public const int Success = 1;
        public const int Failure = 0;
    }
}
