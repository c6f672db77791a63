/*
 * Reads electricity, water and gas monitoring data from database tables and reshapes it into JSON
 * for callers, keyed by a factory model ID, a device point number or a box number. Every public
 * method follows the same path: it builds a SQL string with its quoted inputs passed through
 * EscapeSqlValue, runs it through the repository kept in the constructor, copies chosen columns
 * row by row into JObject and JArray nodes, and stores the result under the "data" key of a
 * RetMessage marked SUCCESS. Any exception, including a missing row or column, is rethrown as
 * O3AppException carrying only the original message. The methods share no state but the
 * repository, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Energy.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Energy.IServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using System.Data;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 能源服务
    /// </summary>
    [MapTo(
        typeof(IElectricityService),
        Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient
        )]
    public class ElectricityService : ServiceBase<BaseEntity,
        IElectricityRepository>, IElectricityService
    {
        /// <summary>
        /// Repository behind every query in this class; it is readonly and set once in the
        /// constructor.
        /// </summary>
        private readonly IElectricityRepository _electricityRepository;

        public ElectricityService(IElectricityRepository electricityRepository)
        {
            // The same repository instance goes to the base class through Init and into the field
            // below, so both work through one object.
            this.Init(electricityRepository);
            this._electricityRepository = electricityRepository;
        }

        /// <summary>
        /// 获取级联列表
        /// </summary>
        /// <param name="eType">能源类型1:电 2：气 3：水 4：其他</param>
        public async System.Threading.Tasks.Task<RetMessage> getTreeList(int eType)
        {
            // Status starts as FAIL and is switched to SUCCESS only after the data is built; on
            // error the method throws rather than returning this object, so callers never receive
            // the FAIL value from here.
            var result = new RetMessage
            {
                Status = ReturnStatus.FAIL,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                #region  获取信息
                // eType is an int, so it is written as plain digits inside the quotes and needs no
                // escaping; for example, eType 1 gives WHERE FETYPE='1'. The query has no ORDER
                // BY, so rows come back in whatever order the database returns them.
                string boxedBarcodeInfoSqlStr = string.Format($@"SELECT FID,FMODELNBR,FMODELNAME,FMODELTYPE,FFULLPATH,FFULLNAME,FTODAYTOTALMEASURE,FYESTERDATTOTALMEASURE,FPOINTVALUEP,FPOINTNBRP,FPOINTNAMEP,FUNITP,FPOINTVALUEU,FPOINTNBRU,FPOINTNAMEU,FUNITU,FPOINTVALUEI,FPOINTNBRI,FPOINTNAMEI,FUNITI,FREALMEASURE FROM T_EC_TREELIST WHERE FETYPE='{eType}'"
                );
                // The repository returns the rows as a JSON text, which the next steps turn into
                // typed objects.
                string infoStr = await _electricityRepository.GetInfoAsync(boxedBarcodeInfoSqlStr, 1);
                #endregion
                result.Status = ReturnStatus.SUCCESS;
                // The JSON text is deserialized into a list of EnergyInfoDto, so the DTO's
                // properties must match the selected column names for values to carry over.
                result.Data.Add("data", JsonOperator.JsonDeserialize<List<EnergyInfoDto>>(infoStr));
                return result;
            }
            catch (Exception e)
            {

                // The new exception is built from the message alone, so the original exception
                // type and stack trace are not attached to it; every method in this class rethrows
                // this way.
                throw new O3AppException(e.Message);
            }
        }
        /// <summary>
        /// 获取电能详情
        /// </summary>
        /// <param name="id">工厂模型ID</param>
        public async System.Threading.Tasks.Task<RetMessage> getElectricityOverView(string id)
        {
            var result = new RetMessage
            {
                Status = ReturnStatus.FAIL,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                //楼栋实时电量
                string InfoSqlStr = "select * from T_EC_VALUE WHERE FFACTORYMODELID='" + EscapeSqlValue(id) + "'";
                // The four queries all filter on the same escaped id and run one after another,
                // each awaited before the next starts.
                DataTable infoTable3 = await _electricityRepository.GetDataTale(InfoSqlStr);
                //实时功率
                InfoSqlStr = "select * from T_EC_RELTIME WHERE FFACTORYMODELID='" + EscapeSqlValue(id) + "'";
                DataTable infoTable4 = await _electricityRepository.GetDataTale(InfoSqlStr);
                //近24用电量
                InfoSqlStr = "select * from T_EC_USEELECTRICITY WHERE FFACTORYMODELID='" + EscapeSqlValue(id) + "'";
                DataTable infoTable5 = await _electricityRepository.GetDataTale(InfoSqlStr);
                //阈值设置信息

                InfoSqlStr = "select * from T_EC_POINTCONFIGLIST WHERE FFACTORYMODELID='" + EscapeSqlValue(id) + "'";
                DataTable infoTable6 = await _electricityRepository.GetDataTale(InfoSqlStr);

                JObject info = new JObject();
                // Only the first row of T_EC_VALUE is read and any further rows are ignored; if
                // the id matches no row, Rows[0] throws and the catch block rethrows the error as
                // O3AppException. DBNull values turn into empty strings through ToString.
                info.Add("FREALBATTERY", infoTable3.Rows[0]["FREALBATTERY"].ToString());
                info.Add("FTODAYTOTALBATTERY", infoTable3.Rows[0]["FTODAYTOTALBATTERY"].ToString());
                info.Add("FYESTERDATTOTALBATTERY", infoTable3.Rows[0]["FYESTERDATTOTALBATTERY"].ToString());
                // Each real-time row becomes a full JObject, but it is attached to the result only
                // if its point name matches one of the cases below.
                for (int i = 0; i < infoTable4.Rows.Count; i++)
                {
                    JObject info2 = new JObject();
                    info2.Add("FBOXNBR", infoTable4.Rows[i]["FBOXNBR"].ToString());
                    info2.Add("FCOLLECTTIME", infoTable4.Rows[i]["FCOLLECTTIME"].ToString());
                    info2.Add("FBOXID", infoTable4.Rows[i]["FBOXID"].ToString());
                    info2.Add("FCREATEBY", infoTable4.Rows[i]["FCREATEBY"].ToString());
                    info2.Add("FCREATETIME", infoTable4.Rows[i]["FCREATETIME"].ToString());
                    info2.Add("FDESCRIPTION", infoTable4.Rows[i]["FDESCRIPTION"].ToString());
                    info2.Add("FDISPLAYTYPE", infoTable4.Rows[i]["FDISPLAYTYPE"].ToString());
                    info2.Add("FID", infoTable4.Rows[i]["FID"].ToString());
                    info2.Add("FPOINTID", infoTable4.Rows[i]["FPOINTID"].ToString());
                    info2.Add("FPOINTNAME", infoTable4.Rows[i]["FPOINTNAME"].ToString());
                    info2.Add("FPOINTNBR", infoTable4.Rows[i]["FPOINTNBR"].ToString());
                    info2.Add("FPOINTVALUE", infoTable4.Rows[i]["FPOINTVALUE"].ToString());
                    info2.Add("FTYPE", infoTable4.Rows[i]["FTYPE"].ToString());
                    info2.Add("FUNIT", infoTable4.Rows[i]["FUNIT"].ToString());
                    info2.Add("FUPDATEBY", infoTable4.Rows[i]["FUPDATEBY"].ToString());
                    info2.Add("FUPDATETIME", infoTable4.Rows[i]["FUPDATETIME"].ToString());
                    // The point name picks the output key: a row named 功率 goes under
                    // realTimePower, 电压 under realTimeVoltage and 电流 under realTimeCurrent, and
                    // rows with other names are built and then dropped. JObject.Add throws when a
                    // key already exists, so two rows with the same name make the whole call fail.
                    switch (infoTable4.Rows[i]["FPOINTNAME"].ToString())
                    {
                        case "功率":
                            info.Add("realTimePower", info2);
                            break;
                        case "电压":
                            info.Add("realTimeVoltage", info2);
                            break;
                        case "电流":
                            info.Add("realTimeCurrent", info2);
                            break;
                        default:
                            break;
                    }
                }
                // Each usage row becomes one array entry with five columns, kept in the order the
                // query returns them.
                JArray info1 = new JArray();
                for (int i = 0; i < infoTable5.Rows.Count; i++)
                {
                    JObject info2 = new JObject();
                    info2.Add("FELECTRICCURRENT", infoTable5.Rows[i]["FELECTRICCURRENT"].ToString());
                    info2.Add("FELECTRICQUANTITY", infoTable5.Rows[i]["FELECTRICQUANTITY"].ToString());
                    info2.Add("FPOWER", infoTable5.Rows[i]["FPOWER"].ToString());
                    info2.Add("FSHOWTIME", infoTable5.Rows[i]["FSHOWTIME"].ToString());
                    info2.Add("FVOLTAGE", infoTable5.Rows[i]["FVOLTAGE"].ToString());
                    info1.Add(info2);
                }
                info.Add("dataList", info1);
                // Threshold rows are copied with the same sixteen columns that getWaterOverView
                // and getGasOverView use, so the three pointConfigList shapes stay alike only if
                // all three loops are changed together.
                JArray info3 = new JArray();
                for (int i = 0; i < infoTable6.Rows.Count; i++)
                {
                    JObject info2 = new JObject();
                    info2.Add("FBOXID", infoTable6.Rows[i]["FBOXID"].ToString());
                    info2.Add("FBOXKEYID", infoTable6.Rows[i]["FBOXKEYID"].ToString());
                    info2.Add("FBOXNBR", infoTable6.Rows[i]["FBOXNBR"].ToString());
                    info2.Add("FCREATEBY", infoTable6.Rows[i]["FCREATEBY"].ToString());
                    info2.Add("FCREATETIME", infoTable6.Rows[i]["FCREATETIME"].ToString());
                    info2.Add("FDESCRIPTION", infoTable6.Rows[i]["FDESCRIPTION"].ToString());
                    info2.Add("FID", infoTable6.Rows[i]["FID"].ToString());
                    info2.Add("FLOWERLIMIT", infoTable6.Rows[i]["FLOWERLIMIT"].ToString());
                    info2.Add("FPARENTID", infoTable6.Rows[i]["FPARENTID"].ToString());
                    info2.Add("FPOINTID", infoTable6.Rows[i]["FPOINTID"].ToString());
                    info2.Add("FPOINTNAME", infoTable6.Rows[i]["FPOINTNAME"].ToString());
                    info2.Add("FPOINTNBR", infoTable6.Rows[i]["FPOINTNBR"].ToString());
                    info2.Add("FUPDATEBY", infoTable6.Rows[i]["FUPDATEBY"].ToString());
                    info2.Add("FUPDATETIME", infoTable6.Rows[i]["FUPDATETIME"].ToString());
                    info2.Add("FUPPERLIMIT", infoTable6.Rows[i]["FUPPERLIMIT"].ToString());
                    info2.Add("FFACTORYMODELID", infoTable6.Rows[i]["FFACTORYMODELID"].ToString());
                    info3.Add(info2);
                }
                info.Add("pointConfigList", info3);
                // The data is stored under "data" before the status changes, and nothing between
                // those steps can throw, so a SUCCESS result always carries its data.
                result.Data.Add("data", info);
                result.Status = ReturnStatus.SUCCESS;
                return result;
            }
            catch (Exception e)
            {

                throw new O3AppException(e.Message);
            }
        }
        /// <summary>
        /// 根据点位编号获取单位
        /// </summary>
        /// <param name="PointNbr">点位编号</param>
        public async System.Threading.Tasks.Task<RetMessage> getUnitByPointNbr(string PointNbr)
        {
            var result = new RetMessage
            {
                Status = ReturnStatus.FAIL,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                // The point number is matched against FDEVICE and only the FNAME column is
                // selected.
                string boxedBarcodeInfoSqlStr = "SELECT FNAME FROM T_EC_DEVICEPDA where FDEVICE='" + EscapeSqlValue(PointNbr) + "'";
                // The repository's GetUnit returns a single string for the query; how it chooses
                // among several rows, or what it returns for none, is decided by the repository.
                string infoStr = await _electricityRepository.GetUnit(boxedBarcodeInfoSqlStr);
                result.Status = ReturnStatus.SUCCESS;
                // Unlike the other methods, the value stored under "data" here is a plain string,
                // not a JSON node.
                result.Data.Add("data", infoStr);
                return result;
            }
            catch (Exception e)
            {

                throw new O3AppException(e.Message);
            }
        }
        /// <summary>
        /// 获取用水详情
        /// </summary>
        /// <param name="id">工厂模型ID</param>
        public async System.Threading.Tasks.Task<RetMessage> getWaterOverView(string id)
        {
            var result = new RetMessage
            {
                Status = ReturnStatus.FAIL,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                // Water totals come from a single overview row, and the threshold list is read
                // with the same query that getElectricityOverView uses.
                string boxedBarcodeInfoSqlStr = "SELECT * FROM T_EC_WATEROVERVIEW WHERE FFACTORYMODELID='" + EscapeSqlValue(id) + "'";
                DataTable infoTable = await _electricityRepository.GetDataTale(boxedBarcodeInfoSqlStr);

                boxedBarcodeInfoSqlStr = "select * from T_EC_POINTCONFIGLIST WHERE FFACTORYMODELID='" + EscapeSqlValue(id) + "'";
                DataTable infoTable6 = await _electricityRepository.GetDataTale(boxedBarcodeInfoSqlStr);
                JObject info = new JObject();
                // Only the first overview row is used; if the id matches no row, Rows[0] throws
                // and the call fails with O3AppException.
                info.Add("FTODAYTOTALVOLUME", infoTable.Rows[0]["FTODAYTOTALVOLUME"].ToString());
                info.Add("FYESTERDATTOTALVOLUME", infoTable.Rows[0]["FYESTERDATTOTALVOLUME"].ToString());
                info.Add("FREALVOLUME", infoTable.Rows[0]["FREALVOLUME"].ToString());
                JArray info3 = new JArray();
                // Copies every threshold row with the same columns as the other overview methods
                // and keeps the database order.
                for (int i = 0; i < infoTable6.Rows.Count; i++)
                {
                    JObject info2 = new JObject();
                    info2.Add("FBOXID", infoTable6.Rows[i]["FBOXID"].ToString());
                    info2.Add("FBOXKEYID", infoTable6.Rows[i]["FBOXKEYID"].ToString());
                    info2.Add("FBOXNBR", infoTable6.Rows[i]["FBOXNBR"].ToString());
                    info2.Add("FCREATEBY", infoTable6.Rows[i]["FCREATEBY"].ToString());
                    info2.Add("FCREATETIME", infoTable6.Rows[i]["FCREATETIME"].ToString());
                    info2.Add("FDESCRIPTION", infoTable6.Rows[i]["FDESCRIPTION"].ToString());
                    info2.Add("FID", infoTable6.Rows[i]["FID"].ToString());
                    info2.Add("FLOWERLIMIT", infoTable6.Rows[i]["FLOWERLIMIT"].ToString());
                    info2.Add("FPARENTID", infoTable6.Rows[i]["FPARENTID"].ToString());
                    info2.Add("FPOINTID", infoTable6.Rows[i]["FPOINTID"].ToString());
                    info2.Add("FPOINTNAME", infoTable6.Rows[i]["FPOINTNAME"].ToString());
                    info2.Add("FPOINTNBR", infoTable6.Rows[i]["FPOINTNBR"].ToString());
                    info2.Add("FUPDATEBY", infoTable6.Rows[i]["FUPDATEBY"].ToString());
                    info2.Add("FUPDATETIME", infoTable6.Rows[i]["FUPDATETIME"].ToString());
                    info2.Add("FUPPERLIMIT", infoTable6.Rows[i]["FUPPERLIMIT"].ToString());
                    info2.Add("FFACTORYMODELID", infoTable6.Rows[i]["FFACTORYMODELID"].ToString());
                    info3.Add(info2);
                }
                info.Add("pointConfigList", info3);

                result.Status = ReturnStatus.SUCCESS;
                result.Data.Add("data", info);
                return result;
            }
            catch (Exception e)
            {

                throw new O3AppException(e.Message);
            }
        }
        /// <summary>
        /// 获取用气详情
        /// </summary>
        /// <param name="id">工厂模型ID</param>
        public async System.Threading.Tasks.Task<RetMessage> getGasOverView(string id)
        {
            var result = new RetMessage
            {
                Status = ReturnStatus.FAIL,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                string InfoSqlStr = "SELECT * FROM T_EC_GASOVERVIEW where FFACTORYMODELID='" + EscapeSqlValue(id) + "'";
                // Gas overview totals for the factory model; only the first row is used further
                // down.
                DataTable infoTable = await _electricityRepository.GetDataTale(InfoSqlStr);
                //今日数据
                DateTime dt1 = DateTime.Now.ToString("yyyy-MM-dd 00:00:00").ToDateTime();
                // Today's window runs from midnight to 23:59:59, built by formatting today's date
                // with fixed time parts and converting back to DateTime.
                DateTime dt2 = DateTime.Now.ToString("yyyy-MM-dd 23:59:59").ToDateTime();
                // The subquery picks the point numbers configured for this factory model, so
                // history rows are matched through T_EC_POINTCONFIGLIST and not by model ID
                // directly. BETWEEN includes both ends of the window.
                InfoSqlStr = $@"SELECT * FROM T_EC_GASOVERVIEWDATALIST where FPOINTNBR IN (SELECT FPOINTNBR FROM T_EC_POINTCONFIGLIST WHERE FFACTORYMODELID='{EscapeSqlValue(id)}') AND FSHOWTIME BETWEEN '{dt1}' AND '{dt2}'";
                DataTable infoTable2 = await _electricityRepository.GetDataTale(InfoSqlStr);
                //昨日数据
                dt1 = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd 00:00:00").ToDateTime();
                // The same two bounds, moved back one day with AddDays(-1), select yesterday's
                // rows through the same subquery.
                dt2 = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd 23:59:59").ToDateTime();
                InfoSqlStr = $@"SELECT * FROM T_EC_GASOVERVIEWDATALIST where FPOINTNBR IN (SELECT FPOINTNBR FROM T_EC_POINTCONFIGLIST WHERE FFACTORYMODELID='{EscapeSqlValue(id)}') AND FSHOWTIME BETWEEN '{dt1}' AND '{dt2}'";
                DataTable infoTable3 = await _electricityRepository.GetDataTale(InfoSqlStr);
                //阈值设置信息

                InfoSqlStr = "select * from T_EC_POINTCONFIGLIST WHERE FFACTORYMODELID='" + EscapeSqlValue(id) + "'";
                // This query was already used as the IN subquery above; here it is read in full so
                // the threshold rows can be returned as well.
                DataTable infoTable6 = await _electricityRepository.GetDataTale(InfoSqlStr);
                JObject info = new JObject();
                // Reads five totals from the first overview row; if the id matches no row, Rows[0]
                // throws and the call fails with O3AppException.
                info.Add("FREALF", infoTable.Rows[0]["FREALF"].ToString());
                info.Add("FREALTEMP", infoTable.Rows[0]["FREALTEMP"].ToString());
                info.Add("FREALVOLUME", infoTable.Rows[0]["FREALVOLUME"].ToString());
                info.Add("FTODAYTOTALVOLUME", infoTable.Rows[0]["FTODAYTOTALVOLUME"].ToString());
                info.Add("FYESTERDATTOTALVOLUME", infoTable.Rows[0]["FYESTERDATTOTALVOLUME"].ToString());
                JArray todayDataList = new JArray();
                // Today's and yesterday's rows are copied with the same ten columns, each into its
                // own array, so both lists have the same entry shape.
                for (int i = 0; i < infoTable2.Rows.Count; i++)
                {
                    JObject info2 = new JObject();
                    info2.Add("FCREATETIME", infoTable2.Rows[i]["FCREATETIME"].ToString());
                    info2.Add("FDISPLAYTYPE", infoTable2.Rows[i]["FDISPLAYTYPE"].ToString());
                    info2.Add("FENDNUM", infoTable2.Rows[i]["FENDNUM"].ToString());
                    info2.Add("FENDTIME", infoTable2.Rows[i]["FENDTIME"].ToString());
                    info2.Add("FMODELNAME", infoTable2.Rows[i]["FMODELNAME"].ToString());
                    info2.Add("FNUM", infoTable2.Rows[i]["FNUM"].ToString());
                    info2.Add("FPOINTNBR", infoTable2.Rows[i]["FPOINTNBR"].ToString());
                    info2.Add("FSHOWTIME", infoTable2.Rows[i]["FSHOWTIME"].ToString());
                    info2.Add("FSTARTNUM", infoTable2.Rows[i]["FSTARTNUM"].ToString());
                    info2.Add("FUNIT", infoTable2.Rows[i]["FUNIT"].ToString());
                    todayDataList.Add(info2);
                }
                info.Add("todayDataList", todayDataList);
                JArray yesterdayDataList = new JArray();
                for (int i = 0; i < infoTable3.Rows.Count; i++)
                {
                    JObject info2 = new JObject();
                    info2.Add("FCREATETIME", infoTable3.Rows[i]["FCREATETIME"].ToString());
                    info2.Add("FDISPLAYTYPE", infoTable3.Rows[i]["FDISPLAYTYPE"].ToString());
                    info2.Add("FENDNUM", infoTable3.Rows[i]["FENDNUM"].ToString());
                    info2.Add("FENDTIME", infoTable3.Rows[i]["FENDTIME"].ToString());
                    info2.Add("FMODELNAME", infoTable3.Rows[i]["FMODELNAME"].ToString());
                    info2.Add("FNUM", infoTable3.Rows[i]["FNUM"].ToString());
                    info2.Add("FPOINTNBR", infoTable3.Rows[i]["FPOINTNBR"].ToString());
                    info2.Add("FSHOWTIME", infoTable3.Rows[i]["FSHOWTIME"].ToString());
                    info2.Add("FSTARTNUM", infoTable3.Rows[i]["FSTARTNUM"].ToString());
                    info2.Add("FUNIT", infoTable3.Rows[i]["FUNIT"].ToString());
                    yesterdayDataList.Add(info2);
                }
                info.Add("yesterdayDataList", yesterdayDataList);
                JArray info3 = new JArray();
                // Threshold rows use the same sixteen columns as in the other overview methods.
                for (int i = 0; i < infoTable6.Rows.Count; i++)
                {
                    JObject info2 = new JObject();
                    info2.Add("FBOXID", infoTable6.Rows[i]["FBOXID"].ToString());
                    info2.Add("FBOXKEYID", infoTable6.Rows[i]["FBOXKEYID"].ToString());
                    info2.Add("FBOXNBR", infoTable6.Rows[i]["FBOXNBR"].ToString());
                    info2.Add("FCREATEBY", infoTable6.Rows[i]["FCREATEBY"].ToString());
                    info2.Add("FCREATETIME", infoTable6.Rows[i]["FCREATETIME"].ToString());
                    info2.Add("FDESCRIPTION", infoTable6.Rows[i]["FDESCRIPTION"].ToString());
                    info2.Add("FID", infoTable6.Rows[i]["FID"].ToString());
                    info2.Add("FLOWERLIMIT", infoTable6.Rows[i]["FLOWERLIMIT"].ToString());
                    info2.Add("FPARENTID", infoTable6.Rows[i]["FPARENTID"].ToString());
                    info2.Add("FPOINTID", infoTable6.Rows[i]["FPOINTID"].ToString());
                    info2.Add("FPOINTNAME", infoTable6.Rows[i]["FPOINTNAME"].ToString());
                    info2.Add("FPOINTNBR", infoTable6.Rows[i]["FPOINTNBR"].ToString());
                    info2.Add("FUPDATEBY", infoTable6.Rows[i]["FUPDATEBY"].ToString());
                    info2.Add("FUPDATETIME", infoTable6.Rows[i]["FUPDATETIME"].ToString());
                    info2.Add("FUPPERLIMIT", infoTable6.Rows[i]["FUPPERLIMIT"].ToString());
                    info2.Add("FFACTORYMODELID", infoTable6.Rows[i]["FFACTORYMODELID"].ToString());
                    info3.Add(info2);
                }
                info.Add("pointConfigList", info3);
                result.Status = ReturnStatus.SUCCESS;
                result.Data.Add("data", info);
                return result;
            }
            catch (Exception e)
            {

                throw new O3AppException(e.Message);
            }
        }
        /// <summary>
        /// 获取用电列表
        /// </summary>
        /// <param name="id">工厂模型ID</param>
        /// <param name="startdate">开始时间</param>
        /// <param name="enddate">结束时间</param>
        public async System.Threading.Tasks.Task<RetMessage> getElectList(string id, string startdate, string enddate)
        {
            var result = new RetMessage
            {
                Status = ReturnStatus.FAIL,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                // startdate and enddate are placed into the SQL text as given, after escaping, so
                // their format has to be one the database can compare with FSHOWTIME. BETWEEN is
                // inclusive, so rows stamped exactly at either bound are included.
                string InfoSqlStr = "select * from T_EC_ELECTLIST where FFACTORYMODELID='" + EscapeSqlValue(id) + "' AND FSHOWTIME between '" + EscapeSqlValue(startdate) + "' and '" + EscapeSqlValue(enddate) + "'";
                DataTable infoTable = await _electricityRepository.GetDataTale(InfoSqlStr);

                JArray info1 = new JArray();
                // One JSON object is built per row with eight columns copied as text, in the order
                // the database returns the rows.
                for (int i = 0; i < infoTable.Rows.Count; i++)
                {
                    JObject info = new JObject();
                    info.Add("FH", infoTable.Rows[i]["FH"].ToString());
                    info.Add("FOFFPEAK", infoTable.Rows[i]["FOFFPEAK"].ToString());
                    info.Add("FPEAK", infoTable.Rows[i]["FPEAK"].ToString());
                    info.Add("FSHARP", infoTable.Rows[i]["FSHARP"].ToString());
                    info.Add("FSHOULDER", infoTable.Rows[i]["FSHOULDER"].ToString());
                    info.Add("FSUM", infoTable.Rows[i]["FSUM"].ToString());
                    info.Add("FT", infoTable.Rows[i]["FT"].ToString());
                    info.Add("FSHOWTIME", infoTable.Rows[i]["FSHOWTIME"].ToString());
                    info1.Add(info);
                }
                result.Status = ReturnStatus.SUCCESS;
                result.Data.Add("data", info1);
                return result;
            }
            catch (Exception e)
            {

                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// 获取用水列表
        /// </summary>
        /// <param name="id">工厂模型ID</param>
        /// <param name="startdate">开始时间</param>
        /// <param name="enddate">结束时间</param>
        public async System.Threading.Tasks.Task<RetMessage> getWaterList(string id, string startdate, string enddate)
        {
            var result = new RetMessage
            {
                Status = ReturnStatus.FAIL,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                // Same pattern as getElectList, against the water table, with both date bounds
                // inclusive.
                string InfoSqlStr = "select * from T_EC_WATERLIST where FFACTORYMODELID='" + EscapeSqlValue(id) + "' AND FSHOWTIME between '" + EscapeSqlValue(startdate) + "' and '" + EscapeSqlValue(enddate) + "'";
                DataTable infoTable = await _electricityRepository.GetDataTale(InfoSqlStr);

                JArray info1 = new JArray();
                // Each water row keeps four columns; DBNull values become empty strings.
                for (int i = 0; i < infoTable.Rows.Count; i++)
                {
                    JObject info = new JObject();
                    info.Add("FH", infoTable.Rows[i]["FH"].ToString());
                    info.Add("FSUM", infoTable.Rows[i]["FSUM"].ToString());
                    info.Add("FT", infoTable.Rows[i]["FT"].ToString());
                    info.Add("FSHOWTIME", infoTable.Rows[i]["FSHOWTIME"].ToString());
                    info1.Add(info);
                }
                result.Status = ReturnStatus.SUCCESS;
                result.Data.Add("data", info1);
                return result;
            }
            catch (Exception e)
            {

                throw new O3AppException(e.Message);
            }
        }
        /// <summary>
        /// 获取用气列表
        /// </summary>
        /// <param name="id">工厂模型ID</param>
        /// <param name="startdate">开始时间</param>
        /// <param name="enddate">结束时间</param>
        public async System.Threading.Tasks.Task<RetMessage> getGasList(string id, string startdate, string enddate)
        {
            var result = new RetMessage
            {
                Status = ReturnStatus.FAIL,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                // Same pattern as getWaterList, against the gas table, with the same four output
                // columns.
                string InfoSqlStr = "select * from T_EC_GASLIST where FFACTORYMODELID='" + EscapeSqlValue(id) + "' AND FSHOWTIME between '" + EscapeSqlValue(startdate) + "' and '" + EscapeSqlValue(enddate) + "'";
                DataTable infoTable = await _electricityRepository.GetDataTale(InfoSqlStr);

                JArray info1 = new JArray();
                // Each gas row keeps the same four columns as the water list, so callers can treat
                // both lists alike.
                for (int i = 0; i < infoTable.Rows.Count; i++)
                {
                    JObject info = new JObject();
                    info.Add("FH", infoTable.Rows[i]["FH"].ToString());
                    info.Add("FSUM", infoTable.Rows[i]["FSUM"].ToString());
                    info.Add("FT", infoTable.Rows[i]["FT"].ToString());
                    info.Add("FSHOWTIME", infoTable.Rows[i]["FSHOWTIME"].ToString());
                    info1.Add(info);
                }
                result.Status = ReturnStatus.SUCCESS;
                result.Data.Add("data", info1);
                return result;
            }
            catch (Exception e)
            {

                throw new O3AppException(e.Message);
            }
        }
        /// <summary>
        /// 获取历史数据
        /// </summary>
        /// <param name="boxNbr">设备编号</param>
        public async System.Threading.Tasks.Task<RetMessage> getHistoryData(string boxNbr)
        {
            var result = new RetMessage
            {
                Status = ReturnStatus.FAIL,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                //今日数据
                DateTime dt1 = DateTime.Now.ToString("yyyy-MM-dd 00:00:00").ToDateTime();
                // Today's window runs from midnight to 23:59:59, built the same way as in
                // getGasOverView.
                DateTime dt2 = DateTime.Now.ToString("yyyy-MM-dd 23:59:59").ToDateTime();
                // Filters directly on the box number, without going through the point
                // configuration, and keeps only today's rows.
                string InfoSqlStr = $@"SELECT * FROM T_EC_HISTORYDATA where FBOXNBR='{EscapeSqlValue(boxNbr)}' AND FSHOWTIME BETWEEN '{dt1}' AND '{dt2}'";
                DataTable infoTable2 = await _electricityRepository.GetDataTale(InfoSqlStr);
                //昨日数据
                dt1 = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd 00:00:00").ToDateTime();
                // Moves both bounds back one day to select yesterday's rows for the same box.
                dt2 = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd 23:59:59").ToDateTime();
                InfoSqlStr = $@"SELECT * FROM T_EC_HISTORYDATA where FBOXNBR='{EscapeSqlValue(boxNbr)}' AND FSHOWTIME BETWEEN '{dt1}' AND '{dt2}'";
                DataTable infoTable3 = await _electricityRepository.GetDataTale(InfoSqlStr);

                JObject info = new JObject();
                JArray todayDataList = new JArray();
                // Today's and yesterday's lists use the same ten columns as getGasOverView, so the
                // two methods return the same entry shape.
                for (int i = 0; i < infoTable2.Rows.Count; i++)
                {
                    JObject info2 = new JObject();
                    info2.Add("FCREATETIME", infoTable2.Rows[i]["FCREATETIME"].ToString());
                    info2.Add("FDISPLAYTYPE", infoTable2.Rows[i]["FDISPLAYTYPE"].ToString());
                    info2.Add("FENDNUM", infoTable2.Rows[i]["FENDNUM"].ToString());
                    info2.Add("FENDTIME", infoTable2.Rows[i]["FENDTIME"].ToString());
                    info2.Add("FMODELNAME", infoTable2.Rows[i]["FMODELNAME"].ToString());
                    info2.Add("FNUM", infoTable2.Rows[i]["FNUM"].ToString());
                    info2.Add("FPOINTNBR", infoTable2.Rows[i]["FPOINTNBR"].ToString());
                    info2.Add("FSHOWTIME", infoTable2.Rows[i]["FSHOWTIME"].ToString());
                    info2.Add("FSTARTNUM", infoTable2.Rows[i]["FSTARTNUM"].ToString());
                    info2.Add("FUNIT", infoTable2.Rows[i]["FUNIT"].ToString());
                    todayDataList.Add(info2);
                }
                info.Add("todayDataList", todayDataList);
                JArray yesterdayDataList = new JArray();
                for (int i = 0; i < infoTable3.Rows.Count; i++)
                {
                    JObject info2 = new JObject();
                    info2.Add("FCREATETIME", infoTable3.Rows[i]["FCREATETIME"].ToString());
                    info2.Add("FDISPLAYTYPE", infoTable3.Rows[i]["FDISPLAYTYPE"].ToString());
                    info2.Add("FENDNUM", infoTable3.Rows[i]["FENDNUM"].ToString());
                    info2.Add("FENDTIME", infoTable3.Rows[i]["FENDTIME"].ToString());
                    info2.Add("FMODELNAME", infoTable3.Rows[i]["FMODELNAME"].ToString());
                    info2.Add("FNUM", infoTable3.Rows[i]["FNUM"].ToString());
                    info2.Add("FPOINTNBR", infoTable3.Rows[i]["FPOINTNBR"].ToString());
                    info2.Add("FSHOWTIME", infoTable3.Rows[i]["FSHOWTIME"].ToString());
                    info2.Add("FSTARTNUM", infoTable3.Rows[i]["FSTARTNUM"].ToString());
                    info2.Add("FUNIT", infoTable3.Rows[i]["FUNIT"].ToString());
                    yesterdayDataList.Add(info2);
                }
                // The result holds only the two day lists; no overview totals or thresholds are
                // added.
                info.Add("yesterdayDataList", yesterdayDataList);
                result.Status = ReturnStatus.SUCCESS;
                result.Data.Add("data", info);
                return result;
            }
            catch (Exception e)
            {

                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// 转义SQL字符串值
        /// </summary>
        /// <param name="value">原始值</param>
        private static string EscapeSqlValue(string value)
        {
            // Doubles each backslash and each single quote before the value is placed inside
            // quotes in SQL text; for example, a'b\c becomes a''b\\c. A null input returns null,
            // and string concatenation or interpolation then writes nothing between the quotes, so
            // a null id produces FFACTORYMODELID=''.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
