namespace Fendevo.NetCore.O3App.Repositories.IPadReport
{
    /// <summary>
    /// 汇报检查用的状态码 (the values the report checks compare the flow-card, work-order and
    /// plan-quantity columns with)
    /// </summary>
    public static class GlobalCommonData
    {
        /// <summary>
        /// 生产订单状态 T_PRD_MOENTRY.FBSTATUS (3,4 下达/开工；5 结案，见 OverAndCloseOpearte)
        /// </summary>
        public enum WORKORDERSTATUS
        {
            FINISHED = 5
        }

        /// <summary>
        /// 流转卡工序状态 T_SFC_FLOWCARDENTRY.FPROCESSSTATUS (9 完工，见 OverAndCloseOpearte)
        /// </summary>
        public enum FLOWCARDSTATUS
        {
            NOSTARED = 0,
            OUTSOURCE = 2,
            STOP = 3,
            CLOSE = 9
        }

        /// <summary>
        /// 计划数量控制 T_SFC_FLOWCARDENTRY.FISCONTROLPLANQTY (0 不控制)
        /// </summary>
        public enum CONTROLPLANQTY
        {
            QUALIFIED = 1,
            TOTAL = 2
        }
    }
}
