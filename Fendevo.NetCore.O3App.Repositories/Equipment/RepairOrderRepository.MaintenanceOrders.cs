/*
 * Loads one maintenance or repair document by bill number, together with its three detail grids.
 * basicType 1 reads the T_ENG_EPMTWOMANAGE tables and basicType 2 the T_ENG_WORKORDERMANAGE
 * tables. Both fetch the header first and stop with a not-found error when it is missing. They
 * then run three more queries whose DataTables are attached to the header as Body1, Body2 and
 * Body3. Column aliases give both document kinds the same header type and the same Body2 and Body3
 * columns.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.Equipment
{
    /// <summary>
    /// 保养申请单-工厂环境/园林管理-->设备管理
    /// </summary>
    public partial class RepairOrderRepository : RepositoryBase<Domain.Interface.BaseEntity>, IRepairOrderRepository
    {
        public async Task<List<GetMaintenanceOrder>> MaintenanceOrder(dynamic data)
        {
            // The argument's ToString text is parsed as JSON into a dynamic object, from which
            // basicType and billNO are read.
            dynamic getData = JsonOperator.JsonDeserialize<object>(data.ToString());
            // Created without using; the finally block disposes it on every exit, including the
            // not-found exceptions.
            APPServerContext context = new(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                string SQL = string.Empty;
                List<GetMaintenanceOrder> maintenanceOrders = new();
                // Receives the raw header query result; only its first row is copied into
                // maintenanceOrders.
                List<GetMaintenanceOrder> orderHeads = new();
                string basicType = getData.basicType.ToString();//单据编号：0=默认或空，1=保养申请单；2=维修工单
                // Single quotes are doubled before the bill number is formatted into the '{0}'
                // literal of every query, e.g. A'1 becomes A''1.
                string billNO = Convert.ToString((object)getData.billNO).Replace("'", "''");

                #region 数据处理

                // Header first, then details: the detail queries run only after the header check
                // succeeds, and each assigns its grid to maintenanceOrders[0].
                switch (basicType)
                {
                    case "1":
                        #region sql
                        // Header for basicType 1: status fields, stop-machine times rendered as
                        // yyyy-mm-dd hh:mi:ss text by CONVERT style 120, the equipment name,
                        // number and id, and the repair leader's name.
                        SQL = @"SELECT
                            S.FINTERID,
                            S.FBILLNO,
                            S.FNAME,
                            S.FORDERFROM,--1=申请故障维修;2=申请事故维修;3=事后事故维修;4=事后故障维修;5=其它
                            S.FORDERSTATUS,--0=未安排;1=已安排;2=完工;3=验收
                            S.FORDERTYPE,--0=申请产生;1=事后产生;2=其它
                            S.FSTATUSAFTERMAINT AS FSTATUS,--0=正常;1=维修中;2=维护中;3=恶劣
                            S.FAPPLYFORDATE AS FDATE,
                            S.FISSTOPMACHINE,
                            S.FASTARTTIME,
                            S.FAENDTIME,
                            CONVERT(VARCHAR(50),S.FMACHINESTOPSTART,120) AS FMACHINESTOPSTART,
                            CONVERT(VARCHAR(50),S.FMACHINESTOPEND,120) AS FMACHINESTOPEND,
                            S.FCONDITIONRESUME,
                            S.FTOTALSCORE,
                            S.FFAULTCLEARANCE,
                            T2.FNAME AS FMACHINENAME,
                            T2.FNUMBER AS FMACHINENUMBER,
                            T2.FINTERID AS FITEMID,
                            T5.FNAME AS FEMPNAME
                            FROM T_ENG_EPMTWOMANAGE S
                            INNER JOIN T_ENG_EQUIPMENT T2 ON T2.FINTERID=S.FMACHINEID
                            LEFT JOIN T_HR_EMPINFO T5 ON T5.FINTERID=S.FREPAIRLEADER
                            WHERE S.FBILLNO='{0}'";
                        #endregion
                        // string.Format parses braces, so any literal brace added to these SQL
                        // templates must be doubled as {{ or }}.
                        SQL = string.Format(SQL, billNO);
                        // The INNER JOIN on T_ENG_EQUIPMENT means a bill whose machine has no
                        // equipment record returns no row and is reported as not found.
                        orderHeads = await context.Database.SqlQueryAsync<GetMaintenanceOrder>(SQL);
                        if (orderHeads.Count == 0)
                        {
                            throw new O3AppException("当前单据信息未找到", 400);
                        }
                        // Only the first header row is kept, and the detail grids below are
                        // attached to it.
                        maintenanceOrders.Add(orderHeads[0]);

                        #region 维修工单分录1
                        // Task lines come from ENTRY1; the LEFT JOIN to ENTRY3 by FRELATIONID
                        // repeats a task once per linked worker row, and a task with no worker
                        // gets a null FEMPNAME.
                        SQL = @" SELECT
                                S1.FENTRYID,
                                S1.FDETAILID,
                                S1.FORDERSTATUS,--0=未执行，1=执行中，2=完成
                                S1.FNAME,
                                S1.FCONTENTSANDREQUIREMENTS,
                                S2.FPARTNAME,
                                S2.FDETAILID as FITEMID,
                                S4.FNAME AS FEMPNAME
                                FROM T_ENG_EPMTWOMANAGEENTRY1 S1
                                LEFT JOIN T_ENG_EPMTWOMANAGE S ON S.FINTERID=S1.FINTERID
                                LEFT JOIN T_ENG_EQUIPMENTENTRY3 S2 on S2.FDETAILID=S1.FMACHINEPARTID
                                LEFT JOIN T_ENG_EPMTWOMANAGEENTRY3 S3 ON S1.FDETAILID=S3.FRELATIONID
                                LEFT JOIN T_HR_EMPINFO S4 ON S3.FMAINTMANID=S4.FINTERID
                                WHERE S.FBILLNO='{0}' ORDER BY S1.FENTRYID;";
                        SQL = string.Format(SQL, billNO);
                        // Detail queries run synchronously and return untyped DataTables, so their
                        // columns reach the caller exactly as aliased in the SQL.
                        maintenanceOrders[0].Body1 = context.Database.SqlQuery(SQL);
                        #endregion
                        #region 备件消耗分录2
                        // Spare-part consumption: the count is aliased FQTY and part details come
                        // from the spare-parts list, so a line with no list entry still appears,
                        // with null name, number and price.
                        SQL = @"SELECT 
                                S1.FDETAILID,
                                S1.FCOUNT AS FQTY,
                                S2.FNAME AS FSPAREPARTNAME,
                                S2.FBILLNO AS FSPAREPARTNUMBER,
                                S2.FPRICE,
                                S2.FUNITNAME,
                                S2.FEQMODEL,
                                S3.FPARTNAME
                                FROM T_ENG_EPMTWOMANAGEENTRY2 S1
                                LEFT JOIN T_ENG_EPMTWOMANAGE S ON S.FINTERID=S1.FINTERID
                                LEFT JOIN T_ENG_EQSPAREPARTSLIST S2 on S1.FSPAREPARTID= S2.FINTERID
                                LEFT JOIN T_ENG_EQUIPMENTENTRY3 S3 on S3.FDETAILID=S1.FMACHINEPARTID
                                WHERE S.FBILLNO='{0}' ORDER BY S1.FENTRYID";
                        SQL = string.Format(SQL, billNO);
                        maintenanceOrders[0].Body2 = context.Database.SqlQuery(SQL);
                        #endregion
                        #region 工种明细分录3
                        // Labour lines: worker, craft time and machine part, plus the employee
                        // number and name from the HR table.
                        SQL = @"SELECT 
                                S1.FDETAILID,
                                S1.FMAINTMANID,
                                S1.FACRAFTTIME,
                                S2.FPARTNO,
                                S2.FPARTNAME,
                                S3.FNUMBER AS FEMPNUMBER,
                                S3.FNAME AS FEMPNAME
                                FROM T_ENG_EPMTWOMANAGEENTRY3 S1
                                LEFT JOIN T_ENG_EPMTWOMANAGE S ON S.FINTERID=S1.FINTERID
                                LEFT JOIN T_ENG_EQUIPMENTENTRY3 S2 on S1.FMACHINEPARTID= S2.FDETAILID
                                LEFT JOIN T_HR_EMPINFO S3 on S3.FINTERID=S1.FMAINTMANID
                                WHERE S.FBILLNO='{0}' ORDER BY S1.FENTRYID";
                        SQL = string.Format(SQL, billNO);
                        // Body3 comes from ENTRY3, the same table whose FRELATIONID links tasks to
                        // workers in Body1.
                        maintenanceOrders[0].Body3 = context.Database.SqlQuery(SQL);
                        #endregion

                        break;
                    // basicType 2 repeats the same four-query sequence against the
                    // T_ENG_WORKORDERMANAGE tables.
                    case "2":
                        #region 保养申请单
                        #region sql
                        // This header uses the same aliases as basicType 1, with FMAINTDATE as
                        // FDATE and no FFAULTCLEARANCE column, and fills GetMaintenanceOrder the
                        // same way.
                        SQL = @"SELECT
                                S.FINTERID,
                                S.FBILLNO,
                                S.FNAME,
                                S.FORDERFROM,--0=自动生成;1=手动添加
                                S.FORDERSTATUS,--0=未安排;1=已安排;2=完工;3=验收
                                S.FORDERTYPE,--0=任务产生;1=计划产生
                                S.FSTATUSAFTERMAINT AS FSTATUS,--0=正常;1=维修中;2=维护中;3=恶劣
                                S.FMAINTDATE AS FDATE,
                                S.FISSTOPMACHINE,
                                S.FASTARTTIME,
                                S.FAENDTIME,
                                CONVERT(VARCHAR(50),S.FMACHINESTOPSTART,120) AS FMACHINESTOPSTART,
                                CONVERT(VARCHAR(50),S.FMACHINESTOPEND,120) AS FMACHINESTOPEND,
                                S.FCONDITIONRESUME,
                                S.FTOTALSCORE,
                                T2.FNAME AS FMACHINENAME,
                                T2.FNUMBER AS FMACHINENUMBER,
                                T2.FINTERID AS FITEMID,
                                T5.FNAME AS FEMPNAME
                                FROM T_ENG_WORKORDERMANAGE S
                                INNER JOIN T_ENG_EQUIPMENT T2 ON T2.FINTERID=S.FMACHINEID
                                LEFT JOIN T_HR_EMPINFO T5 ON T5.FINTERID=S.FREPAIRLEADER
                                WHERE S.FBILLNO='{0}'";
                        #endregion
                        SQL = string.Format(SQL, billNO);
                        // The same not-found rule applies here, including the INNER JOIN on the
                        // equipment table.
                        orderHeads = await context.Database.SqlQueryAsync<GetMaintenanceOrder>(SQL);
                        if (orderHeads.Count == 0)
                        {
                            throw new O3AppException("当前单据信息未找到", 400);
                        }
                        maintenanceOrders.Add(orderHeads[0]);

                        #region 维修工单分录1
                        // Unlike basicType 1, this grid returns FPART instead of FNAME and reaches
                        // the worker through ENTRY5.
                        SQL = @"SELECT
                                S1.FENTRYID,
                                S1.FDETAILID,
                                S1.FORDERSTATUS,--0=未执行，1=执行中，2=完成
                                S1.FPART,
                                S1.FCONTENTSANDREQUIREMENTS,
                                S2.FPARTNAME,
                                S2.FDETAILID as FITEMID,
                                S3.FNAME AS FEMPNAME
                                FROM T_ENG_WORKORDERMANAGEENTRY1 S1
                                LEFT JOIN T_ENG_WORKORDERMANAGE S ON S.FINTERID=S1.FINTERID
                                LEFT JOIN T_ENG_EQUIPMENTENTRY3 S2 on S2.FDETAILID=S1.FMACHINEPARTID
                                LEFT JOIN T_ENG_WORKORDERMANAGEENTRY5 S4 on S1.FDETAILID=S4.FRELATIONID
                                LEFT JOIN T_HR_EMPINFO S3 ON S3.FINTERID=S4.FMAINTMANID
                                WHERE S.FBILLNO='{0}'";
                        SQL = string.Format(SQL, billNO);
                        maintenanceOrders[0].Body1 = context.Database.SqlQuery(SQL);
                        #endregion
                        #region 备件消耗分录2
                        // FSPAREPARTCOUNT is aliased FQTY, so Body2 has the same columns as for
                        // basicType 1.
                        SQL = @"SELECT 
                                S1.FDETAILID,
                                S1.FSPAREPARTCOUNT AS FQTY,
                                S2.FNAME AS FSPAREPARTNAME,
                                S2.FBILLNO AS FSPAREPARTNUMBER,
                                S2.FPRICE,
                                S2.FUNITNAME,
                                S2.FEQMODEL,
                                S3.FPARTNAME
                                FROM T_ENG_WORKORDERMANAGEENTRY2 S1
                                LEFT JOIN T_ENG_WORKORDERMANAGE S ON S.FINTERID=S1.FINTERID
                                LEFT JOIN T_ENG_EQSPAREPARTSLIST S2 on S1.FSPAREPARTID= S2.FINTERID
                                LEFT JOIN T_ENG_EQUIPMENTENTRY3 S3 on S3.FDETAILID=S1.FMACHINEPARTID
                                WHERE S.FBILLNO='{0}' ORDER BY S1.FENTRYID";
                        SQL = string.Format(SQL, billNO);
                        maintenanceOrders[0].Body2 = context.Database.SqlQuery(SQL);
                        #endregion
                        #region 工种明细分录3: 此处设定分录5以和保养申请单相同字段为body3
                        // ENTRY5 is read with the same column list as ENTRY3 of the other document
                        // kind, so Body3 has one shape for both.
                        SQL = @"SELECT 
                                S1.FDETAILID,
                                S1.FMAINTMANID,
                                S1.FACRAFTTIME,
                                S2.FPARTNO,
                                S2.FPARTNAME,
                                S3.FNUMBER AS FEMPNUMBER,
                                S3.FNAME AS FEMPNAME
                                FROM T_ENG_WORKORDERMANAGEENTRY5 S1
                                LEFT JOIN T_ENG_WORKORDERMANAGE S ON S.FINTERID=S1.FINTERID
                                LEFT JOIN T_ENG_EQUIPMENTENTRY3 S2 on S1.FMACHINEPARTID= S2.FDETAILID
                                LEFT JOIN T_HR_EMPINFO S3 on S3.FINTERID=S1.FMAINTMANID
                                WHERE S.FBILLNO='{0}' ORDER BY S1.FENTRYID";
                        SQL = string.Format(SQL, billNO);
                        maintenanceOrders[0].Body3 = context.Database.SqlQuery(SQL);
                        #endregion
                        #endregion
                        break;
                    // Any other basicType skips all queries and returns an empty list without an
                    // error.
                    default:
                        break;
                }
                #endregion

                // Holds exactly one order with its detail grids when basicType is 1 or 2.
                return maintenanceOrders;
            }
            finally
            {
                context?.Dispose();
            }
        }
    }
}
