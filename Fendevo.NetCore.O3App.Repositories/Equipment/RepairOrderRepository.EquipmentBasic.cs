/*
 * Serves lookup lists for the repair-order screens. basicType picks one master table, fNO narrows
 * it to one number (or, for parts, one owning id), fName adds a name LIKE filter, and type narrows
 * the add/subtract-stock list further. The SQL is built by appending AND conditions to a fixed
 * base query, and text values go through EscapeSqlLiteral before they are formatted in.
 */
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Repositories.Equipment
{
    public partial class RepairOrderRepository : RepositoryBase<BaseEntity>, IRepairOrderRepository
    {
        public async Task<List<GetEquipmentBasic>> GetEquipmentBasicData(object data)
        {
            // The request is deserialised to a dynamic object, so each property access is resolved
            // at run time against the request JSON.
            dynamic getData = JsonOperator.JsonDeserialize<object>(data.ToString());
            var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                string SQL=string.Empty;             
                // type defaults to 0 when it is blank, and only basicType 5 reads it.
                string type = "0";
                if (!string.IsNullOrEmpty(getData.type.ToString()))
                {
                    type= getData.type.ToString();
                }
                if (!string.IsNullOrEmpty(getData.basicType.ToString()))
                {
                    //0=设备 1=故障原因 2=故障程度 3=备件 4=供应商 5=加减库
                    switch (getData.basicType.ToString())
                    {
                        // Every base query ends in a WHERE predicate, so each optional filter can
                        // start with AND.
                        case "0":
                            SQL = @"SELECT 
                        S.FINTERID AS FID,
                        S.FNUMBER AS FNO,
                        S.FNAME,
                        S.FCOMPANYID
                        FROM T_ENG_EQUIPMENT  S
                        WHERE S.FSTATUS=40 AND S.FDELETED=0 ";
                            if (!string.IsNullOrEmpty(getData.fNO.ToString()))
                            {
                                // fNO is matched exactly against the equipment number.
                                SQL += string.Format(" AND S.FNUMBER='{0}'", EscapeSqlLiteral(getData.fNO));
                            }
                            break;
                        case "1":
                            SQL = @"SELECT 
                        S.FINTERID AS FID,
                        S.FNUMBER AS FNO,
                        S.FNAME,
                        S.FCOMPANYID
                        FROM T_ENG_EQFAULTTYPE  S
                        WHERE S.FSTATUS=40 ";
                            if (!string.IsNullOrEmpty(getData.fNO.ToString()))
                            {
                                SQL += string.Format(" AND S.FNUMBER='{0}'", EscapeSqlLiteral(getData.fNO));
                            }
                            break;
                        case "2":
                            SQL = @"SELECT 
                        S.FINTERID AS FID,
                        S.FNUMBER AS FNO,
                        S.FNAME,
                        S.FCOMPANYID
                        FROM T_ENG_EQFAULTDEGREE  S
                        WHERE S.FSTATUS=40 ";
                            if (!string.IsNullOrEmpty(getData.fNO.ToString()))
                            {
                                SQL += string.Format(" AND S.FNUMBER='{0}'", EscapeSqlLiteral(getData.fNO));
                            }
                            break;
                        case "3":
                            SQL = @"SELECT 
                        S.FDETAILID AS FID,
                        S.FPARTNO AS FNO,
                        S.FPARTNAME AS FNAME,
                        S.FCOMPANYID
                        FROM T_ENG_EQUIPMENTENTRY3  S
                        WHERE S.UID<>'' ";
                            // For parts, fNO is compared with FINTERID rather than a part number,
                            // so all part rows sharing that id come back; the UID<>'' condition
                            // gives the appended filters a WHERE to join.
                            if (!string.IsNullOrEmpty(getData.fNO.ToString()))
                            {
                                SQL += string.Format(" AND S.FINTERID='{0}'", EscapeSqlLiteral(getData.fNO));
                            }
                            break;
                        case "4":
                            SQL = @"SELECT 
                        S.FINTERID AS FID,
                        S.FNUMBER AS FNO,
                        S.FNAME,
                        S.FCOMPANYID
                        FROM T_ENG_EQSUPPLIER  S
                        WHERE S.FSTATUS=40 AND S.FDELETED=0 ";
                            if (!string.IsNullOrEmpty(getData.fNO.ToString()))
                            {
                                SQL += string.Format(" AND S.FNUMBER='{0}'", EscapeSqlLiteral(getData.fNO));
                            }
                            break;
                        case "5":
                            SQL = @"SELECT 
                        S.FINTERID AS FID,
                        S.FNUMBER AS FNO,
                        S.FNAME,
                        S.FCOMPANYID
                        FROM T_ENG_EQFADDSUBTRACTINVENTORY  S
                        WHERE S.FSTATUS=40 ";
                            if (!string.IsNullOrEmpty(getData.fNO.ToString()))
                            {
                                SQL += string.Format(" AND S.FNUMBER='{0}'", EscapeSqlLiteral(getData.fNO));
                            }
                            // type maps to an FADDSUBTRACT code, -1 to 1, 1 to 2 and 2 to 3; any
                            // other value, including the default 0, applies no FADDSUBTRACT
                            // filter.
                            switch (type)
                            {
                                case "-1":
                                    SQL += " AND S.FADDSUBTRACT=1";
                                    break;
                                case "1":
                                    SQL += " AND S.FADDSUBTRACT=2";
                                    break;
                                case "2":
                                    SQL += " AND S.FADDSUBTRACT=3";
                                    break;
                            }
                            break;
                        default:
                            break;
                    }
                }
                if (!string.IsNullOrEmpty(getData.fName.ToString()))
                {
                    // Parts keep their name in FPARTNAME, so the LIKE filter switches column for
                    // basicType 3; the value is wrapped as %value%, so pump matches any name
                    // containing pump.
                    string nameColumn = getData.basicType.ToString() == "3" ? "S.FPARTNAME" : "S.FNAME";
                    SQL += string.Format(" AND {0} LIKE'%{1}%'", nameColumn, EscapeSqlLiteral(getData.fName));
                }
                // Every branch uses the same FID, FNO, FNAME and FCOMPANYID aliases, so all of
                // them map onto GetEquipmentBasic.
                var equipmentBasics = await context.Database.SqlQueryAsync<GetEquipmentBasic>(SQL);
                return equipmentBasics;
            }
            finally
            {
                // The context is created without using, so this finally block disposes it, also
                // when the query throws.
                context?.Dispose();
            }
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside its quoted literal, e.g. A'B becomes
        /// A''B; a null value gives null, which string.Format writes as empty text.
        /// </summary>
        private static string EscapeSqlLiteral(object value)
        {
            return value?.ToString()?.Replace("'", "''");
        }
    }
}
