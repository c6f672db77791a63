/*
 * Builds an " AND ..." filter from the optional organization, bill number and line number for
 * source-document lookups, then returns mysqlCmd. mysqlCmd begins as string.Empty and is only
 * changed by a case of the switch on sourceTranType. Both methods use alias S2 for the header and
 * S for the line in the fragment.
 */
using System;
using System.Text;

namespace Fendevo.NetCore.O3App.Repositories.WMS.APP
{
    /// <summary>
    /// 受托加工领料
    /// </summary>
    public class STK_OEMPICK
    {
        /// <summary>
        /// 查询入库源单数据
        /// </summary>
        /// <param name="orgID">当前组织</param>
        /// <param name="sourceTranType">单据类型</param>
        /// <param name="sourceBillNO">单据编号</param>
        /// <param name="entryID">行号</param>
        /// <returns></returns>
        public static string InSoureBillData(string orgID, string sourceTranType, string sourceBillNO = "", int entryID = 0)
        {
            // The returned text stays empty unless a case of the switch below sets it.
            string mysqlCmd = string.Empty;
            StringBuilder sbOrderWhere = new StringBuilder();

            // Single quotes in orgID are doubled to keep the value inside its SQL literal; a null
            // or whitespace orgID skips the company filter.
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                sbOrderWhere.Append(" AND S2.FCOMPANYID='" + orgID.Replace("'", "''") + "'");
            }
            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                sbOrderWhere.Append(" AND S2.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'");
            }
            // The default entryID of 0, or any negative value, means no line filter.
            if (entryID > 0)
            {
                sbOrderWhere.AppendFormat(" AND S.FENTRYID={0}", entryID);
            }
            switch (sourceTranType)
            {
            }
            return mysqlCmd;
        }

        /// <summary>
        /// 查询出库源单数据
        /// </summary>
        /// <param name="orgID">当前组织</param>
        /// <param name="sourceTranType">单据类型</param>
        /// <param name="sourceBillNO">单据编号</param>
        /// <param name="entryID">行号</param>
        /// <returns></returns>
        public static string OutSoureBillData(string orgID, string sourceTranType, string sourceBillNO = "", int entryID = 0)
        {
            // Same starting value and filter rules as the inbound method.
            string mysqlCmd = string.Empty;
            StringBuilder sbOrderWhere = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                sbOrderWhere.Append(" AND S2.FCOMPANYID='" + orgID.Replace("'", "''") + "'");
            }
            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                sbOrderWhere.Append(" AND S2.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'");
            }
            if (entryID > 0)
            {
                sbOrderWhere.AppendFormat(" AND S.FENTRYID={0}", entryID);
            }
            switch (sourceTranType)
            {
            }
            return mysqlCmd;
        }
    }
}
