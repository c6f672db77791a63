/*
 * Loads one maintenance order line and its related rows, choosing the tables from the request's
 * basicType: "1" reads the planned-maintenance tables and "2" reads the unplanned work-order
 * tables. Each branch runs three queries on one context: the line with its order header, the spare
 * parts used, and the staff who did the work. The results are stored as DataTables under Body1,
 * Body2 and Body3. Column aliases give both branches the same column names, so a caller reads
 * either result the same way.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.Equipment
{
    public partial class RepairOrderRepository : RepositoryBase<BaseEntity>, IRepairOrderRepository
    {
        /// <summary>
        /// The dynamic argument is turned back into text and parsed again, so it must serialize to
        /// JSON that carries basicType and detailID. The queries run synchronously, and only the
        /// final return goes through a task.
        /// </summary>
        public async Task<Dictionary<string, object>> MaintenanceOrderEntry(dynamic data)
        {
            //實例化模型
            Dictionary<string, object> reData = new Dictionary<string, object>();
            dynamic getData = JsonOperator.JsonDeserialize<object>(data.ToString());
            // The context is opened with the logged-in user's database alias and user ID. It is
            // disposed when the block ends, after every query has filled its DataTable.
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                string SQL = string.Empty;
                //獲取單頭
                DataTable Body = new DataTable();
                // There is no default branch, so a basicType other than "1" or "2" runs no queries
                // and returns an empty dictionary instead of an error.
                switch (getData.basicType.ToString() as string)
                {
                    case "1"://計畫內
                        {
                            string detailID = Convert.ToString((object)getData.detailID).Replace("'", "''");
                            // Body1 joins the line (S1) to its order header (S), the equipment
                            // part it targets and the assigned employee. The LEFT JOINs keep the
                            // line even when one of those rows is absent. The line's FNAME is
                            // aliased FPART to match the column the unplanned branch reads
                            // directly.
                            SQL = $@"SELECT
                                S.FINTERID,
                                S.FBILLNO,
                                S.FNAME,
                                S.FASTARTTIME,
                                S.FAENDTIME,
                                S.FMACHINESTOPSTART,
                                S.FMACHINESTOPEND,
                                S.FISSTOPMACHINE,
                                S1.FENTRYID,
                                S1.FDETAILID,
                                S1.FORDERSTATUS,
                                S1.FNAME AS FPART,
                                S1.FCONTENTSANDREQUIREMENTS,
                                S1.FMACHINEPARTID,
                                S1.FMAINTMANID,
                                S1.FIMAGE,
                                S1.FNOTE,
                                S1.FCONDITION,
                                S1.FSCORE,
                                S1.FEXPLAIN,
                                S2.FPARTNAME,
                                S3.FNAME AS FEMPNAME
                                FROM T_ENG_EPMTWOMANAGEENTRY1 S1
                                LEFT JOIN T_ENG_EPMTWOMANAGE S ON S.FINTERID=S1.FINTERID
                                LEFT JOIN T_ENG_EQUIPMENTENTRY3 S2 on S2.FDETAILID=S1.FMACHINEPARTID
                                LEFT JOIN T_HR_EMPINFO S3 ON S3.FINTERID=S1.FMAINTMANID
                                WHERE S1.FDETAILID='{detailID}'";
                            // Each query returns a new DataTable, so reassigning Body later does
                            // not replace the table already stored in reData.
                            Body = context.Database.SqlQuery(SQL);
                            reData.Add("Body1", Body);

                            //保養配件
                            SQL = $@"SELECT 
                                S3.FENTRYID,
                                S1.FDETAILID,
                                S1.FSPAREPARTID,
                                S1.FMACHINEPARTID,
                                S1.FCOUNT AS FQTY,
                                S2.FNAME AS FSPAREPARTNAME
                                FROM T_ENG_EPMTWOMANAGEENTRY2 S1
                                LEFT JOIN T_ENG_EQSPAREPARTSLIST S2 on S1.FSPAREPARTID= S2.FINTERID
                                LEFT JOIN T_ENG_EPMTWOMANAGEENTRY1 S3 on S1.FRELATIONID=S3.FDETAILID
                                WHERE S1.FRELATIONID='{detailID}'";
                            Body = context.Database.SqlQuery(SQL);
                            reData.Add("Body2", Body);

                            //保養人員
                            SQL = $@"SELECT 
                                S2.FENTRYID,
                                S1.FDETAILID,
                                S1.FMAINTMANID,
                                S1.FACRAFTTIME,
                                S3.FNUMBER AS FEMPNUMBER,
                                S3.FNAME AS FEMPNAME
                                FROM T_ENG_EPMTWOMANAGEENTRY3 S1
                                LEFT JOIN T_HR_EMPINFO S3 on S3.FINTERID=S1.FMAINTMANID
                                LEFT JOIN T_ENG_EPMTWOMANAGEENTRY1 S2 on S1.FRELATIONID=S2.FDETAILID
                                WHERE S1.FRELATIONID='{detailID}'";
                            Body = context.Database.SqlQuery(SQL);
                            reData.Add("Body3", Body);
                        }
                        break;
                    case "2"://計畫外
                        {
                            string detailID = Convert.ToString((object)getData.detailID).Replace("'", "''");
                            // This query has the same shape as the planned one but reads the
                            // work-order tables. The part column is already named FPART here, so
                            // it needs no alias.
                            SQL = $@"SELECT
                                S.FINTERID,
                                S.FBILLNO,
                                S.FNAME,
                                S.FASTARTTIME,
                                S.FAENDTIME,
                                S.FMACHINESTOPSTART,
                                S.FMACHINESTOPEND,
                                S.FISSTOPMACHINE,
                                S1.FENTRYID,
                                S1.FDETAILID,
                                S1.FORDERSTATUS,
                                S1.FPART,
                                S1.FCONTENTSANDREQUIREMENTS,
                                S1.FMACHINEPARTID,
                                S1.FMAINTMANID,
                                S1.FIMAGE,
                                S1.FNOTE,
                                S1.FCONDITION,
                                S1.FSCORE,
                                S1.FEXPLAIN,
                                S2.FPARTNAME,
                                S3.FNAME AS FEMPNAME
                                FROM T_ENG_WORKORDERMANAGEENTRY1 S1
                                LEFT JOIN T_ENG_WORKORDERMANAGE S ON S.FINTERID=S1.FINTERID
                                LEFT JOIN T_ENG_EQUIPMENTENTRY3 S2 on S2.FDETAILID=S1.FMACHINEPARTID
                                LEFT JOIN T_HR_EMPINFO S3 ON S3.FINTERID=S1.FMAINTMANID
                                WHERE S1.FDETAILID='{detailID}'";
                            Body = context.Database.SqlQuery(SQL);
                            reData.Add("Body1", Body);

                            //保養配件
                            SQL = $@" SELECT 
                                S3.FENTRYID,
                                S1.FDETAILID,
                                S1.FSPAREPARTID,
                                S1.FMACHINEPARTID,
                                S1.FSPAREPARTCOUNT AS FQTY,
                                S2.FNAME AS FSPAREPARTNAME
                                FROM T_ENG_WORKORDERMANAGEENTRY2 S1
                                LEFT JOIN T_ENG_EQSPAREPARTSLIST S2 ON S2.FINTERID=S1.FSPAREPARTID
                                LEFT JOIN T_ENG_WORKORDERMANAGEENTRY1 S3 on S1.FRELATIONID=S3.FDETAILID            
                                WHERE S1.FRELATIONID='{detailID}'";
                            Body = context.Database.SqlQuery(SQL);
                            reData.Add("Body2", Body);

                            //保養人員
                            SQL = $@"SELECT 
                                S2.FENTRYID,
                                S1.FDETAILID,
                                S1.FMAINTMANID,
                                S1.FACRAFTTIME,
                                S3.FNUMBER AS FEMPNUMBER,
                                S3.FNAME AS FEMPNAME
                                FROM T_ENG_WORKORDERMANAGEENTRY5 S1
                                LEFT JOIN T_HR_EMPINFO S3 on S3.FINTERID=S1.FMAINTMANID
                                LEFT JOIN T_ENG_WORKORDERMANAGEENTRY1 S2 on S1.FRELATIONID=S2.FDETAILID
                                WHERE S1.FRELATIONID='{detailID}'";
                            Body = context.Database.SqlQuery(SQL);
                            reData.Add("Body3", Body);
                        }
                        break;
                }               
               
                // reData is already complete here, and Task.Run only returns it through a task.
                // Because the return is inside the using block, the context is disposed right
                // after it.
                return await Task.Run(() => reData);
            }
        }
    }
}
