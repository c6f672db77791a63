/*
 * Defines flat and nested shapes for energy readings. EnergyInfoDto keeps everything in one row of
 * F-prefixed fields, while EnergyInfoDto2 nests three real-time point objects and a DataList
 * series beside its decimal totals. The three point classes carry the same sixteen fields, all
 * strings except the two ints type and displayType, with RealTimePower spelling each name with an
 * F prefix.
 */
using System;
using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// Three parallel groups of four fields, suffixed P, U and I, each give a point value as a
    /// decimal beside its number, name and unit as strings; FMODELTYPE is a decimal too, so an
    /// unset row reads 0 in every numeric field.
    /// </summary>
    public class EnergyInfoDto
    {
        public string FID { get; set; }
        public string FMODELNBR { get; set; }
        public string FMODELNAME { get; set; }
        public decimal FMODELTYPE { get; set; }
        public string FFULLPATH { get; set; }
        public string FFULLNAME { get; set; }
        public decimal FTODAYTOTALMEASURE { get; set; }
        public decimal FYESTERDATTOTALMEASURE { get; set; }
        public decimal FPOINTVALUEP { get; set; }
        public string FPOINTNBRP { get; set; }
        public string FPOINTNAMEP { get; set; }
        public string FUNITP { get; set; }
        public decimal FPOINTVALUEU { get; set; }
        public string FPOINTNBRU { get; set; }
        public string FPOINTNAMEU { get; set; }
        public string FUNITU { get; set; }
        public decimal FPOINTVALUEI { get; set; }
        public string FPOINTNBRI { get; set; }
        public string FPOINTNAMEI { get; set; }
        public string FUNITI { get; set; }
        public decimal FREALMEASURE { get; set; }
    }

    /// <summary>
    /// Values and timestamps are strings, so FpointValue and FcollectTime must be parsed before any
    /// arithmetic or date comparison, and an unset value is null rather than 0.
    /// </summary>
    public class RealTimePower
    {
        public string FcreateBy { get; set; }
        public string FcreateTime { get; set; }
        public string FupdateBy { get; set; }
        public string FupdateTime { get; set; }
        public string Fid { get; set; }
        public string FboxId { get; set; }
        public string FpointId { get; set; }
        public string FpointValue { get; set; }
        public string FcollectTime { get; set; }
        public string Fdescription { get; set; }
        public string FpointNbr { get; set; }
        public string FpointName { get; set; }
        public int Ftype { get; set; }
        public int FdisplayType { get; set; }
        public string Funit { get; set; }
        public string FboxNbr { get; set; }
    }
    /// <summary>
    /// Same members as RealTimeCurrent, named without the F prefix and in lower camel case, so
    /// name-based lookups must use this spelling rather than RealTimePower's.
    /// </summary>
    public class RealTimeVoltage
    {
        public string createBy { get; set; }
        public string createTime { get; set; }
        public string updateBy { get; set; }
        public string updateTime { get; set; }
        public string id { get; set; }
        public string boxId { get; set; }
        public string pointId { get; set; }
        public string pointValue { get; set; }
        public string collectTime { get; set; }
        public string description { get; set; }
        public string pointNbr { get; set; }
        public string pointName { get; set; }
        public int type { get; set; }
        public int displayType { get; set; }
        public string unit { get; set; }
        public string boxNbr { get; set; }
    }
    /// <summary>
    /// Same fields as RealTimeVoltage, but the two are separate types, so one cannot be used where
    /// the other is expected even though their fields match.
    /// </summary>
    public class RealTimeCurrent
    {
        public string createBy { get; set; }
        public string createTime { get; set; }
        public string updateBy { get; set; }
        public string updateTime { get; set; }
        public string id { get; set; }
        public string boxId { get; set; }
        public string pointId { get; set; }
        public string pointValue { get; set; }
        public string collectTime { get; set; }
        public string description { get; set; }
        public string pointNbr { get; set; }
        public string pointName { get; set; }
        public int type { get; set; }
        public int displayType { get; set; }
        public string unit { get; set; }
        public string boxNbr { get; set; }
    }
    /// <summary>
    /// One point of a series; FshowTime is a non-nullable DateTime and the four measures are
    /// decimals, so an empty entry shows DateTime.MinValue with zeros.
    /// </summary>
    public class DataList
    {
        public DateTime FshowTime { get; set; }
        public decimal FelectricQuantity { get; set; }
        public decimal Fpower { get; set; }
        public decimal Fvoltage { get; set; }
        public decimal FelectricCurrent { get; set; }
    }
    /// <summary>
    /// The nested objects and dataList have no initializers and stay null until assigned, while the
    /// three decimal totals default to 0.
    /// </summary>
    public class EnergyInfoDto2
    {
        public decimal FtodayTotalBattery { get; set; }
        public decimal FyesterdatTotalBattery { get; set; }
        public RealTimePower realTimePower { get; set; }
        public RealTimeVoltage realTimeVoltage { get; set; }
        public RealTimeCurrent realTimeCurrent { get; set; }
        public List<DataList> dataList { get; set; }
        public decimal FrealBattery { get; set; }
    }
}
