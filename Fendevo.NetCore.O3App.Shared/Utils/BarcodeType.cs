namespace Fendevo.NetCore.O3App.Shared.Utils
{
    /// <summary>
    /// 条码类型（FBARTYPE）
    /// </summary>
    public enum BarcodeType
    {
        /// <summary>
        /// 序列号条码
        /// </summary>
        SerialNO = 1,

        /// <summary>
        /// 物料条码
        /// </summary>
        Material = 2,

        /// <summary>
        /// 箱码
        /// </summary>
        Box = 3
    }
}
