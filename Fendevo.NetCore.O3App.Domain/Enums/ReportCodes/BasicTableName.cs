/*
 * Numbers sixteen basic-data tables from 1 to 16. Each member carries a Description attribute
 * holding its Chinese display name, which code can read through System.ComponentModel.
 */
using System.ComponentModel;

namespace Fendevo.NetCore.O3App.Domain.Enums.ReportCodes
{
    /// <summary>
    /// 基础数据表枚举
    /// </summary>
    public enum BasicTableName
    {
        /// <summary>
        /// Numbering starts at 1, so the enum's default value 0 matches no member.
        /// </summary>
        [Description("部门")]
        T_BD_DEPARTMENT = 1,

        [Description("供应商")]
        T_BD_SUPPLIER = 2,
        [Description("客户")]
        T_BD_CUSTOMER = 3,
        [Description("设备")]
        T_ENG_EQUIPMENT = 4,
        [Description("工序")]
        T_SFC_PROCESS = 5,
        [Description("资源")]
        T_ENG_RESOURCE = 6,
        [Description("工作中心")]
        T_ENG_WORKCENTER = 7,
        [Description("班组")]
        T_PRD_SHIFTGROUP = 8,
        [Description("班次")]
        T_ENG_SHIFTSLICE = 9,
        [Description("职员")]
        T_HR_EMPINFO = 10,
        [Description("不良原因")]
        T_QM_BADREASONS = 11,
        [Description("模具")]
        T_ENG_MOULDANDJIG = 12,
        [Description("工序暂停")]
        T_SFC_SUSPENDREASONS = 13,
        [Description("安灯预警事件")]
        T_AS_WARNINGEVENT = 14,
        [Description("成品BOM")]
        T_BD_BOM = 15,
        [Description("辅助资料")]
        T_BAS_ASSISTANTDATA = 16,
    }
}
