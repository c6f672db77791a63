/*
 * Builds responses for an energy-monitoring screen by running MySQL queries through the injected
 * repository and turning the returned rows into JSON for the client. Most methods follow one path:
 * start a RetMessage marked Failure, build SQL text with caller values passed through EscapeSql,
 * fetch one or more tables one after another, copy chosen columns into JObject or JArray values as
 * strings, then store the result under the "data" key and mark it Success. The electricity, water
 * and gas overviews each add the same sixteen-field point configuration list. The gas overview and
 * the history method split readings into today and yesterday by local calendar day. Any exception
 * inside a public method is rethrown as O3AppException, so callers get either a Success result or
 * an exception.
 */
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Energy.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Energy.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// The MapTo attribute pairs this class with IElectricityService and ServiceLifetime.Transient;
    /// the class shares no state between calls beyond the repository it is given.
    /// </summary>
    [MapTo(typeof(IElectricityService), ServiceLifetime.Transient)]
    public class ElectricityService : ServiceBase<BaseEntity, IElectricityRepository>, IElectricityService
    {
        /// <summary>
        /// Repository behind every query in this class. It is the same instance that the
        /// constructor passes to the base class through Init.
        /// </summary>
        private readonly IElectricityRepository _electricityRepository;

        /// <summary>
        /// Init is called first with the repository, and then the same instance is kept in the
        /// field for the query methods below.
        /// </summary>
        public ElectricityService(IElectricityRepository electricityRepository)
        {
            Init(electricityRepository);
            _electricityRepository = electricityRepository;
        }

        /// <summary>
        /// Wraps MySqlHelper.EscapeString so that special characters such as quotes and backslashes
        /// in caller text are escaped before the text is placed between single quotes in the SQL. A
        /// null input returns null, and string concatenation or interpolation writes null as
        /// nothing. A null id therefore produces a condition like FFACTORYMODELID='' rather than
        /// throwing.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Returns the tree rows for one energy type. eType is an int, so string.Format writes it
        /// as plain digits inside the quotes, and it is not passed through EscapeSql. The text
        /// returned by GetInfoAsync is deserialized as a JSON list of EnergyInfoDto and stored
        /// under "data" as is.
        /// </summary>
        public async Task<RetMessage> getTreeList(int eType)
        {
            // Status starts as Failure, but every failing path leaves through the catch block's
            // throw, so a result that is returned is always marked Success.
            var result = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                var strSql = string.Format("SELECT FID,FMODELNBR,FMODELNAME,FMODELTYPE,FFULLPATH,FFULLNAME,FTODAYTOTALMEASURE,FYESTERDATTOTALMEASURE,FPOINTVALUEP,FPOINTNBRP,FPOINTNAMEP,FUNITP,FPOINTVALUEU,FPOINTNBRU,FPOINTNAMEU,FUNITU,FPOINTVALUEI,FPOINTNBRI,FPOINTNAMEI,FUNITI,FREALMEASURE FROM T_EC_TREELIST WHERE FETYPE='{0}'", eType);

                var cmd = await _electricityRepository.GetInfoAsync(strSql,1);

                result.Status = RetStatus.Success;
                // If the repository text does not parse as a list of EnergyInfoDto, the
                // deserializer throws here, and the catch below reports it as O3AppException.
                result.Data.Add("data", JsonOperator.JsonDeserialize<List<EnergyInfoDto>>(cmd));
                return result;
            }
            catch (Exception ex)
            {
                // Only the message is carried into the new exception. The original exception is
                // not attached as an inner exception.
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// Builds the electricity overview for one factory model id from four tables: summary
        /// values, real-time point readings, usage rows and point configuration. The result is one
        /// JObject stored under "data".
        /// </summary>
        public async Task<RetMessage> getElectricityOverView(string id)
        {
            var result = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                // All four queries filter on the same factory model id. Each one is awaited before
                // the next SQL string is built, so they run one after another and not
                // concurrently.
                var strSql = "select * from T_EC_VALUE WHERE FFACTORYMODELID='" + EscapeSql(id) + "'";

                var infoTable = await _electricityRepository.GetDataTale(strSql);
                strSql = "select * from T_EC_RELTIME WHERE FFACTORYMODELID='" + EscapeSql(id) + "'";

                var infoTable2 = await _electricityRepository.GetDataTale(strSql);
                strSql = "select * from T_EC_USEELECTRICITY WHERE FFACTORYMODELID='" + EscapeSql(id) + "'";

                var infoTable3 = await _electricityRepository.GetDataTale(strSql);
                strSql = "select * from T_EC_POINTCONFIGLIST WHERE FFACTORYMODELID='" + EscapeSql(id) + "'";

                var infoTable4 = await _electricityRepository.GetDataTale(strSql);
                JObject returnObj = new JObject();

                // The summary values come only from the first T_EC_VALUE row, and any further rows
                // are ignored. If that query returns no rows, reading Rows[0] throws and the
                // method ends in the catch block without returning a result.
                returnObj.Add("FREALBATTERY", infoTable.Rows[0]["FREALBATTERY"].ToString());
                returnObj.Add("FTODAYTOTALBATTERY", infoTable.Rows[0]["FTODAYTOTALBATTERY"].ToString());
                returnObj.Add("FYESTERDATTOTALBATTERY", infoTable.Rows[0]["FYESTERDATTOTALBATTERY"].ToString());
                // When the real-time table is empty, none of the realTimePower, realTimeVoltage or
                // realTimeCurrent keys is added, and the client simply lacks them.
                if (infoTable2.Rows.Count > 0)
                {
                    for (int i = 0; i < infoTable2.Rows.Count; i++)
                    {
                        // Every real-time row is copied into an object with sixteen fields as
                        // text, whether or not its point name matches a case below.
                        JObject jItem = new JObject();
                        jItem.Add("FBOXNBR", infoTable2.Rows[i]["FBOXNBR"].ToString());
                        jItem.Add("FCOLLECTTIME", infoTable2.Rows[i]["FCOLLECTTIME"].ToString());
                        jItem.Add("FBOXID", infoTable2.Rows[i]["FBOXID"].ToString());
                        jItem.Add("FCREATEBY", infoTable2.Rows[i]["FCREATEBY"].ToString());
                        jItem.Add("FCREATETIME", infoTable2.Rows[i]["FCREATETIME"].ToString());
                        jItem.Add("FDESCRIPTION", infoTable2.Rows[i]["FDESCRIPTION"].ToString());
                        jItem.Add("FDISPLAYTYPE", infoTable2.Rows[i]["FDISPLAYTYPE"].ToString());
                        jItem.Add("FID", infoTable2.Rows[i]["FID"].ToString());
                        jItem.Add("FPOINTID", infoTable2.Rows[i]["FPOINTID"].ToString());
                        jItem.Add("FPOINTNAME", infoTable2.Rows[i]["FPOINTNAME"].ToString());
                        jItem.Add("FPOINTNBR", infoTable2.Rows[i]["FPOINTNBR"].ToString());
                        jItem.Add("FPOINTVALUE", infoTable2.Rows[i]["FPOINTVALUE"].ToString());
                        jItem.Add("FTYPE", infoTable2.Rows[i]["FTYPE"].ToString());
                        jItem.Add("FUNIT", infoTable2.Rows[i]["FUNIT"].ToString());
                        jItem.Add("FUPDATEBY", infoTable2.Rows[i]["FUPDATEBY"].ToString());
                        jItem.Add("FUPDATETIME", infoTable2.Rows[i]["FUPDATETIME"].ToString());

                        // Each real-time row is attached by its point name: 功率 (power) goes to
                        // realTimePower, 电压 (voltage) to realTimeVoltage and 电流 (current) to
                        // realTimeCurrent. Rows with any other name are built and then discarded.
                        // JObject.Add throws on an existing key, so two rows with the same one of
                        // these names make the whole call fail.
                        switch (infoTable2.Rows[i]["FPOINTNAME"].ToString())
                        {
                            case "功率":
                                returnObj.Add("realTimePower", jItem);
                                break;

                            case "电压":
                                returnObj.Add("realTimeVoltage", jItem);
                                break;

                            case "电流":
                                returnObj.Add("realTimeCurrent", jItem);
                                break;

                            default:
                                break;
                        }

                    }
                }
                // Usage rows keep query order, and each one is reduced to current, quantity,
                // power, show time and voltage as strings. No rows yields an empty dataList, not a
                // missing key.
                JArray tmpJArry = new JArray();
                for (int i = 0; i < infoTable3.Rows.Count; i++)
                {
                    JObject jItem = new JObject();
                    jItem.Add("FELECTRICCURRENT", infoTable3.Rows[i]["FELECTRICCURRENT"].ToString());
                    jItem.Add("FELECTRICQUANTITY", infoTable3.Rows[i]["FELECTRICQUANTITY"].ToString());
                    jItem.Add("FPOWER", infoTable3.Rows[i]["FPOWER"].ToString());
                    jItem.Add("FSHOWTIME", infoTable3.Rows[i]["FSHOWTIME"].ToString());
                    jItem.Add("FVOLTAGE", infoTable3.Rows[i]["FVOLTAGE"].ToString());
                    tmpJArry.Add(jItem);
                }
                returnObj.Add("dataList", tmpJArry);

                // Each point configuration row becomes an object with sixteen fields, including
                // its lower and upper limits and its parent id. The same shape is built in
                // getWaterOverView and getGasOverView, so a column change in that table must be
                // made in all three places.
                JArray Objarry = new JArray();
                for (int i = 0; i < infoTable4.Rows.Count; i++)
                {
                    JObject item = new JObject();
                    item.Add("FBOXID", infoTable4.Rows[i]["FBOXID"].ToString());
                    item.Add("FBOXKEYID", infoTable4.Rows[i]["FBOXKEYID"].ToString());
                    item.Add("FBOXNBR", infoTable4.Rows[i]["FBOXNBR"].ToString());
                    item.Add("FCREATEBY", infoTable4.Rows[i]["FCREATEBY"].ToString());
                    item.Add("FCREATETIME", infoTable4.Rows[i]["FCREATETIME"].ToString());
                    item.Add("FDESCRIPTION", infoTable4.Rows[i]["FDESCRIPTION"].ToString());
                    item.Add("FID", infoTable4.Rows[i]["FID"].ToString());
                    item.Add("FLOWERLIMIT", infoTable4.Rows[i]["FLOWERLIMIT"].ToString());
                    item.Add("FPARENTID", infoTable4.Rows[i]["FPARENTID"].ToString());
                    item.Add("FPOINTID", infoTable4.Rows[i]["FPOINTID"].ToString());
                    item.Add("FPOINTNAME", infoTable4.Rows[i]["FPOINTNAME"].ToString());
                    item.Add("FPOINTNBR", infoTable4.Rows[i]["FPOINTNBR"].ToString());
                    item.Add("FUPDATEBY", infoTable4.Rows[i]["FUPDATEBY"].ToString());
                    item.Add("FUPDATETIME", infoTable4.Rows[i]["FUPDATETIME"].ToString());
                    item.Add("FUPPERLIMIT", infoTable4.Rows[i]["FUPPERLIMIT"].ToString());
                    item.Add("FFACTORYMODELID", infoTable4.Rows[i]["FFACTORYMODELID"].ToString());
                    Objarry.Add(item);
                }
                returnObj.Add("pointConfigList", Objarry);

                // Both "data" and Success are set only after every table has been read and
                // converted. A failure earlier in the method throws before this point, so it never
                // returns a half-built object.
                result.Data.Add("data", returnObj);
                result.Status = RetStatus.Success;
                return result;
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// Looks up FNAME in T_EC_DEVICEPDA for the device whose FDEVICE equals PointNbr. Whatever
        /// GetUnit returns goes straight into "data" without reshaping, so the shape the client
        /// sees depends entirely on the repository.
        /// </summary>
        public async Task<RetMessage> getUnitByPointNbr(string PointNbr)
        {
            var result = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                var strSql = "SELECT FNAME FROM T_EC_DEVICEPDA where FDEVICE='" + EscapeSql(PointNbr) + "'";

                var cmd = await _electricityRepository.GetUnit(strSql);

                result.Status = RetStatus.Success;
                result.Data.Add("data", cmd);
                return result;
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// Builds the water overview for one factory model id from two tables. The first table
        /// supplies today's, yesterday's and real-time volume from its first row, and the second
        /// supplies the point configuration list.
        /// </summary>
        public async Task<RetMessage> getWaterOverView(string id)
        {
            var result = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                var strSql = "SELECT * FROM T_EC_WATEROVERVIEW WHERE FFACTORYMODELID='" + EscapeSql(id) + "'";
                var infoTable = await _electricityRepository.GetDataTale(strSql);
                strSql = "select * from T_EC_POINTCONFIGLIST WHERE FFACTORYMODELID='" + EscapeSql(id) + "'";

                var infoTable2 = await _electricityRepository.GetDataTale(strSql);
                JObject returnObj = new JObject();

                // These three values are read from the first overview row only. If the table is
                // empty, Rows[0] throws, and the failure reaches the caller as O3AppException.
                returnObj.Add("FTODAYTOTALVOLUME", infoTable.Rows[0]["FTODAYTOTALVOLUME"].ToString());
                returnObj.Add("FYESTERDATTOTALVOLUME", infoTable.Rows[0]["FYESTERDATTOTALVOLUME"].ToString());
                returnObj.Add("FREALVOLUME", infoTable.Rows[0]["FREALVOLUME"].ToString());

                // The configuration rows use the same sixteen-field shape as in
                // getElectricityOverView, copied in query order.
                JArray Objarry1 = new JArray();
                for (int i = 0; i < infoTable2.Rows.Count; i++)
                {
                    JObject item = new JObject();
                    item.Add("FBOXID", infoTable2.Rows[i]["FBOXID"].ToString());
                    item.Add("FBOXKEYID", infoTable2.Rows[i]["FBOXKEYID"].ToString());
                    item.Add("FBOXNBR", infoTable2.Rows[i]["FBOXNBR"].ToString());
                    item.Add("FCREATEBY", infoTable2.Rows[i]["FCREATEBY"].ToString());
                    item.Add("FCREATETIME", infoTable2.Rows[i]["FCREATETIME"].ToString());
                    item.Add("FDESCRIPTION", infoTable2.Rows[i]["FDESCRIPTION"].ToString());
                    item.Add("FID", infoTable2.Rows[i]["FID"].ToString());
                    item.Add("FLOWERLIMIT", infoTable2.Rows[i]["FLOWERLIMIT"].ToString());
                    item.Add("FPARENTID", infoTable2.Rows[i]["FPARENTID"].ToString());
                    item.Add("FPOINTID", infoTable2.Rows[i]["FPOINTID"].ToString());
                    item.Add("FPOINTNAME", infoTable2.Rows[i]["FPOINTNAME"].ToString());
                    item.Add("FPOINTNBR", infoTable2.Rows[i]["FPOINTNBR"].ToString());
                    item.Add("FUPDATEBY", infoTable2.Rows[i]["FUPDATEBY"].ToString());
                    item.Add("FUPDATETIME", infoTable2.Rows[i]["FUPDATETIME"].ToString());
                    item.Add("FUPPERLIMIT", infoTable2.Rows[i]["FUPPERLIMIT"].ToString());
                    item.Add("FFACTORYMODELID", infoTable2.Rows[i]["FFACTORYMODELID"].ToString());
                    Objarry1.Add(item);
                }
                returnObj.Add("pointConfigList", Objarry1);
                result.Status = RetStatus.Success;
                result.Data.Add("data", returnObj);
                return result;
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// Builds the gas overview for one factory model id: five summary values, today's readings,
        /// yesterday's readings and the point configuration list. Four queries run one after
        /// another.
        /// </summary>
        public async Task<RetMessage> getGasOverView(string id)
        {
            var result = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                var strSql = "SELECT * FROM T_EC_GASOVERVIEW where FFACTORYMODELID='" + EscapeSql(id) + "'";
                var infoTable = await _electricityRepository.GetDataTale(strSql);
                // Today's bounds come from formatting Now with a fixed time part and parsing the
                // text back. A call at 15:30, for example, yields 00:00:00 and 23:59:59 of that
                // same day. ToDateTime returns a nullable value, and .Value is read directly.
                DateTime minTime = DateTime.Now.ToString("yyyy-MM-dd 00:00:00").ToDateTime().Value;
                DateTime maxTime = DateTime.Now.ToString("yyyy-MM-dd 23:59:59").ToDateTime().Value;
                // Readings are linked to the factory model through its configured point numbers in
                // the IN subquery, not through the model id itself. The bounds are written with
                // DateTime's default ToString, so the date text in the SQL follows the current
                // culture's format. BETWEEN includes both ends.
                strSql = $"SELECT * FROM T_EC_GASOVERVIEWDATALIST where FPOINTNBR IN (SELECT FPOINTNBR FROM T_EC_POINTCONFIGLIST WHERE FFACTORYMODELID='{EscapeSql(id)}') AND FSHOWTIME BETWEEN '{minTime}' AND '{maxTime}'";
                var infoTable2 = await _electricityRepository.GetDataTale(strSql);

                // Yesterday's window uses the same formatting after AddDays(-1), so both windows
                // follow local calendar days, not the last 24 hours from now.
                minTime = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd 00:00:00").ToDateTime().Value;
                maxTime = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd 23:59:59").ToDateTime().Value;
                strSql = $"SELECT * FROM T_EC_GASOVERVIEWDATALIST where FPOINTNBR IN (SELECT FPOINTNBR FROM T_EC_POINTCONFIGLIST WHERE FFACTORYMODELID='{EscapeSql(id)}') AND FSHOWTIME BETWEEN '{minTime}' AND '{maxTime}'";
                var infoTable3 = await _electricityRepository.GetDataTale(strSql);

                // The configuration list is queried separately, even though the subqueries above
                // already filter the same table by this id.
                strSql = "select * from T_EC_POINTCONFIGLIST WHERE FFACTORYMODELID='" + EscapeSql(id) + "'";

                var infoTable4 = await _electricityRepository.GetDataTale(strSql);

                JObject returnObj = new JObject();

                // These five summary values come from the first T_EC_GASOVERVIEW row. With no row,
                // Rows[0] throws before any reading list is built.
                returnObj.Add("FREALF", infoTable.Rows[0]["FREALF"].ToString());
                returnObj.Add("FREALTEMP", infoTable.Rows[0]["FREALTEMP"].ToString());
                returnObj.Add("FREALVOLUME", infoTable.Rows[0]["FREALVOLUME"].ToString());
                returnObj.Add("FTODAYTOTALVOLUME", infoTable.Rows[0]["FTODAYTOTALVOLUME"].ToString());
                returnObj.Add("FYESTERDATTOTALVOLUME", infoTable.Rows[0]["FYESTERDATTOTALVOLUME"].ToString());

                // Today's and yesterday's readings share one ten-field shape, including start and
                // end numbers and the unit, and are copied in query order. An empty window gives
                // an empty array.
                JArray JObjarry2 = new JArray();
                for (int i = 0; i < infoTable2.Rows.Count; i++)
                {
                    JObject item = new JObject();
                    item.Add("FCREATETIME", infoTable2.Rows[i]["FCREATETIME"].ToString());
                    item.Add("FDISPLAYTYPE", infoTable2.Rows[i]["FDISPLAYTYPE"].ToString());
                    item.Add("FENDNUM", infoTable2.Rows[i]["FENDNUM"].ToString());
                    item.Add("FENDTIME", infoTable2.Rows[i]["FENDTIME"].ToString());
                    item.Add("FMODELNAME", infoTable2.Rows[i]["FMODELNAME"].ToString());
                    item.Add("FNUM", infoTable2.Rows[i]["FNUM"].ToString());
                    item.Add("FPOINTNBR", infoTable2.Rows[i]["FPOINTNBR"].ToString());
                    item.Add("FSHOWTIME", infoTable2.Rows[i]["FSHOWTIME"].ToString());
                    item.Add("FSTARTNUM", infoTable2.Rows[i]["FSTARTNUM"].ToString());
                    item.Add("FUNIT", infoTable2.Rows[i]["FUNIT"].ToString());

                    JObjarry2.Add(item);
                }
                returnObj.Add("todayDataList", JObjarry2);

                JArray JObjarry3 = new JArray();
                for (int i = 0; i < infoTable3.Rows.Count; i++)
                {
                    JObject item = new JObject();
                    item.Add("FCREATETIME", infoTable3.Rows[i]["FCREATETIME"].ToString());
                    item.Add("FDISPLAYTYPE", infoTable3.Rows[i]["FDISPLAYTYPE"].ToString());
                    item.Add("FENDNUM", infoTable3.Rows[i]["FENDNUM"].ToString());
                    item.Add("FENDTIME", infoTable3.Rows[i]["FENDTIME"].ToString());
                    item.Add("FMODELNAME", infoTable3.Rows[i]["FMODELNAME"].ToString());
                    item.Add("FNUM", infoTable3.Rows[i]["FNUM"].ToString());
                    item.Add("FPOINTNBR", infoTable3.Rows[i]["FPOINTNBR"].ToString());
                    item.Add("FSHOWTIME", infoTable3.Rows[i]["FSHOWTIME"].ToString());
                    item.Add("FSTARTNUM", infoTable3.Rows[i]["FSTARTNUM"].ToString());
                    item.Add("FUNIT", infoTable3.Rows[i]["FUNIT"].ToString());
                    JObjarry3.Add(item);
                }
                returnObj.Add("yesterdayDataList", JObjarry3);

                // The configuration list keeps the sixteen-field shape shared with the other two
                // overviews.
                JArray item4 = new JArray();
                for (int i = 0; i < infoTable4.Rows.Count; i++)
                {
                    JObject item = new JObject();
                    item.Add("FBOXID", infoTable4.Rows[i]["FBOXID"].ToString());
                    item.Add("FBOXKEYID", infoTable4.Rows[i]["FBOXKEYID"].ToString());
                    item.Add("FBOXNBR", infoTable4.Rows[i]["FBOXNBR"].ToString());
                    item.Add("FCREATEBY", infoTable4.Rows[i]["FCREATEBY"].ToString());
                    item.Add("FCREATETIME", infoTable4.Rows[i]["FCREATETIME"].ToString());
                    item.Add("FDESCRIPTION", infoTable4.Rows[i]["FDESCRIPTION"].ToString());
                    item.Add("FID", infoTable4.Rows[i]["FID"].ToString());
                    item.Add("FLOWERLIMIT", infoTable4.Rows[i]["FLOWERLIMIT"].ToString());
                    item.Add("FPARENTID", infoTable4.Rows[i]["FPARENTID"].ToString());
                    item.Add("FPOINTID", infoTable4.Rows[i]["FPOINTID"].ToString());
                    item.Add("FPOINTNAME", infoTable4.Rows[i]["FPOINTNAME"].ToString());
                    item.Add("FPOINTNBR", infoTable4.Rows[i]["FPOINTNBR"].ToString());
                    item.Add("FUPDATEBY", infoTable4.Rows[i]["FUPDATEBY"].ToString());
                    item.Add("FUPDATETIME", infoTable4.Rows[i]["FUPDATETIME"].ToString());
                    item.Add("FUPPERLIMIT", infoTable4.Rows[i]["FUPPERLIMIT"].ToString());
                    item.Add("FFACTORYMODELID", infoTable4.Rows[i]["FFACTORYMODELID"].ToString());

                    item4.Add(item);
                }
                returnObj.Add("pointConfigList", item4);

                result.Status = RetStatus.Success;
                result.Data.Add("data", returnObj);
                return result;
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// Returns the T_EC_ELECTLIST rows for one factory model whose FSHOWTIME lies between
        /// startdate and enddate, with both ends included. The dates are escaped and quoted but not
        /// parsed here, so the database decides how the text compares with FSHOWTIME. Each row
        /// keeps FSHARP, FPEAK, FSHOULDER, FOFFPEAK and FSUM alongside FH, FT and the show time.
        /// </summary>
        public async Task<RetMessage> getElectList(string id, string startdate, string enddate)
        {
            var result = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                var strSql = "select * from T_EC_ELECTLIST where FFACTORYMODELID='" + EscapeSql(id) + "' AND FSHOWTIME between '" + EscapeSql(startdate) + "' and '" + EscapeSql(enddate) + "'";

                var infoTable2 = await _electricityRepository.GetDataTale(strSql);
                JArray Objarry = new JArray();
                // No matching rows gives an empty array under "data", and the result is still
                // marked Success.
                if (infoTable2.Rows.Count > 0)
                {
                    for (int i = 0; i < infoTable2.Rows.Count; i++)
                    {
                        JObject item = new JObject();

                        item.Add("FH", infoTable2.Rows[i]["FH"].ToString());
                        item.Add("FOFFPEAK", infoTable2.Rows[i]["FOFFPEAK"].ToString());
                        item.Add("FPEAK", infoTable2.Rows[i]["FPEAK"].ToString());
                        item.Add("FSHARP", infoTable2.Rows[i]["FSHARP"].ToString());
                        item.Add("FSHOULDER", infoTable2.Rows[i]["FSHOULDER"].ToString());
                        item.Add("FSUM", infoTable2.Rows[i]["FSUM"].ToString());
                        item.Add("FT", infoTable2.Rows[i]["FT"].ToString());
                        item.Add("FSHOWTIME", infoTable2.Rows[i]["FSHOWTIME"].ToString());

                        Objarry.Add(item);
                    }
                }
                result.Status = RetStatus.Success;
                result.Data.Add("data", Objarry);
                return result;
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// Follows the same flow as getElectList against T_EC_WATERLIST. Each row keeps only FH,
        /// FSUM, FT and FSHOWTIME as strings.
        /// </summary>
        public async Task<RetMessage> getWaterList(string id, string startdate, string enddate)
        {
            var result = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                var strSql = "select * from T_EC_WATERLIST where FFACTORYMODELID='" + EscapeSql(id) + "' AND FSHOWTIME between '" + EscapeSql(startdate) + "' and '" + EscapeSql(enddate) + "'";

                var infoTable2 = await _electricityRepository.GetDataTale(strSql);
                JArray Objarry = new JArray();
                // An empty range leaves the array empty, and the method still reports Success.
                if (infoTable2.Rows.Count > 0)
                {
                    for (int i = 0; i < infoTable2.Rows.Count; i++)
                    {
                        JObject item = new JObject();
                        item.Add("FH", infoTable2.Rows[i]["FH"].ToString());
                        item.Add("FSUM", infoTable2.Rows[i]["FSUM"].ToString());
                        item.Add("FT", infoTable2.Rows[i]["FT"].ToString());
                        item.Add("FSHOWTIME", infoTable2.Rows[i]["FSHOWTIME"].ToString());

                        Objarry.Add(item);
                    }
                }
                result.Status = RetStatus.Success;
                result.Data.Add("data", Objarry);
                return result;
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// Follows the same flow against T_EC_GASLIST and keeps the same four fields as
        /// getWaterList, so clients can treat water and gas lists alike.
        /// </summary>
        public async Task<RetMessage> getGasList(string id, string startdate, string enddate)
        {
            var result = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                var strSql = "select * from T_EC_GASLIST where FFACTORYMODELID='" + EscapeSql(id) + "' AND FSHOWTIME between '" + EscapeSql(startdate) + "' and '" + EscapeSql(enddate) + "'";

                var infoTable2 = await _electricityRepository.GetDataTale(strSql);
                JArray Objarry = new JArray();
                // An empty range leaves the array empty, and the method still reports Success.
                if (infoTable2.Rows.Count > 0)
                {
                    for (int i = 0; i < infoTable2.Rows.Count; i++)
                    {
                        JObject item = new JObject();
                        item.Add("FH", infoTable2.Rows[i]["FH"].ToString());
                        item.Add("FSUM", infoTable2.Rows[i]["FSUM"].ToString());
                        item.Add("FT", infoTable2.Rows[i]["FT"].ToString());
                        item.Add("FSHOWTIME", infoTable2.Rows[i]["FSHOWTIME"].ToString());

                        Objarry.Add(item);
                    }
                }
                result.Status = RetStatus.Success;
                result.Data.Add("data", Objarry);
                return result;
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// Returns today's and yesterday's history readings for one box number, split by local
        /// calendar day in the same way as getGasOverView. There is no summary row here, so empty
        /// tables never throw; they just produce two empty arrays.
        /// </summary>
        public async Task<RetMessage> getHistoryData(string boxNbr)
        {
            var result = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                // These bounds are the local midnight and the last whole second of the current
                // day, built by the same format-and-parse step used in getGasOverView.
                DateTime minTime = DateTime.Now.ToString("yyyy-MM-dd 00:00:00").ToDateTime().Value;
                DateTime maxTime = DateTime.Now.ToString("yyyy-MM-dd 23:59:59").ToDateTime().Value;
                // Rows are matched on FBOXNBR directly. The culture-formatted bounds and the
                // inclusive BETWEEN behave as in getGasOverView.
                var strSql = $"SELECT * FROM T_EC_HISTORYDATA where FBOXNBR='{EscapeSql(boxNbr)}' AND FSHOWTIME BETWEEN '{minTime}' AND '{maxTime}'";
                var infoTable2 = await _electricityRepository.GetDataTale(strSql);

                // Shifting Now back by one day before formatting gives yesterday's full calendar
                // day, whatever the time of the call.
                minTime = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd 00:00:00").ToDateTime().Value;
                maxTime = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd 23:59:59").ToDateTime().Value;
                strSql = $"SELECT * FROM T_EC_HISTORYDATA where FBOXNBR='{EscapeSql(boxNbr)}' AND FSHOWTIME BETWEEN '{minTime}' AND '{maxTime}'";

                var infoTable3 = await _electricityRepository.GetDataTale(strSql);

                JObject returnObj = new JObject();

                JArray JObjarry2 = new JArray();
                // Each history row is copied into the same ten-field shape used for the gas
                // readings, in query order.
                for (int i = 0; i < infoTable2.Rows.Count; i++)
                {
                    JObject item = new JObject();
                    item.Add("FCREATETIME", infoTable2.Rows[i]["FCREATETIME"].ToString());
                    item.Add("FDISPLAYTYPE", infoTable2.Rows[i]["FDISPLAYTYPE"].ToString());
                    item.Add("FENDNUM", infoTable2.Rows[i]["FENDNUM"].ToString());
                    item.Add("FENDTIME", infoTable2.Rows[i]["FENDTIME"].ToString());
                    item.Add("FMODELNAME", infoTable2.Rows[i]["FMODELNAME"].ToString());
                    item.Add("FNUM", infoTable2.Rows[i]["FNUM"].ToString());
                    item.Add("FPOINTNBR", infoTable2.Rows[i]["FPOINTNBR"].ToString());
                    item.Add("FSHOWTIME", infoTable2.Rows[i]["FSHOWTIME"].ToString());
                    item.Add("FSTARTNUM", infoTable2.Rows[i]["FSTARTNUM"].ToString());
                    item.Add("FUNIT", infoTable2.Rows[i]["FUNIT"].ToString());

                    JObjarry2.Add(item);
                }
                returnObj.Add("todayDataList", JObjarry2);

                JArray JObjarry3 = new JArray();
                for (int i = 0; i < infoTable3.Rows.Count; i++)
                {
                    JObject item = new JObject();
                    item.Add("FCREATETIME", infoTable3.Rows[i]["FCREATETIME"].ToString());
                    item.Add("FDISPLAYTYPE", infoTable3.Rows[i]["FDISPLAYTYPE"].ToString());
                    item.Add("FENDNUM", infoTable3.Rows[i]["FENDNUM"].ToString());
                    item.Add("FENDTIME", infoTable3.Rows[i]["FENDTIME"].ToString());
                    item.Add("FMODELNAME", infoTable3.Rows[i]["FMODELNAME"].ToString());
                    item.Add("FNUM", infoTable3.Rows[i]["FNUM"].ToString());
                    item.Add("FPOINTNBR", infoTable3.Rows[i]["FPOINTNBR"].ToString());
                    item.Add("FSHOWTIME", infoTable3.Rows[i]["FSHOWTIME"].ToString());
                    item.Add("FSTARTNUM", infoTable3.Rows[i]["FSTARTNUM"].ToString());
                    item.Add("FUNIT", infoTable3.Rows[i]["FUNIT"].ToString());
                    JObjarry3.Add(item);
                }
                // The response object carries only todayDataList and yesterdayDataList, and both
                // keys are always present, even when their arrays are empty.
                returnObj.Add("yesterdayDataList", JObjarry3);
                result.Status = RetStatus.Success;
                result.Data.Add("data", returnObj);
                return result;
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }
        }
    }
}
