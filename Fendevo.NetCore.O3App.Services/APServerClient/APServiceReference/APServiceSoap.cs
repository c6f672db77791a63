namespace APServerClient.APServiceReference {
    using System.Data;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="APServiceReference.APServiceSoap")]
    public interface APServiceSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImportSYSP03", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void ImportSYSP03(string Paras, System.Data.DataSet Cursor, bool IsALL);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImportSYSP03", ReplyAction="*")]
        System.Threading.Tasks.Task ImportSYSP03Async(string Paras, System.Data.DataSet Cursor, bool IsALL);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImportSYS101", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void ImportSYS101(string Paras, System.Data.DataSet Cursor, bool IsALL);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImportSYS101", ReplyAction="*")]
        System.Threading.Tasks.Task ImportSYS101Async(string Paras, System.Data.DataSet Cursor, bool IsALL);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImportSYSP02", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void ImportSYSP02(string Paras, System.Data.DataSet Cursor, bool IsALL);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImportSYSP02", ReplyAction="*")]
        System.Threading.Tasks.Task ImportSYSP02Async(string Paras, System.Data.DataSet Cursor, bool IsALL);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImportSYS201", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void ImportSYS201(string Paras, System.Data.DataSet Cursor, bool IsALL);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImportSYS201", ReplyAction="*")]
        System.Threading.Tasks.Task ImportSYS201Async(string Paras, System.Data.DataSet Cursor, bool IsALL);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImportSYS102", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void ImportSYS102(string Paras, System.Data.DataSet Cursor, bool IsALL);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImportSYS102", ReplyAction="*")]
        System.Threading.Tasks.Task ImportSYS102Async(string Paras, System.Data.DataSet Cursor, bool IsALL);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImportSYSP04", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void ImportSYSP04(string Paras, System.Data.DataSet Cursor, bool IsALL);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImportSYSP04", ReplyAction="*")]
        System.Threading.Tasks.Task ImportSYSP04Async(string Paras, System.Data.DataSet Cursor, bool IsALL);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveSysMenu", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void SaveSysMenu(string Paras, string wType, System.Data.DataTable Cursor);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveSysMenu", ReplyAction="*")]
        System.Threading.Tasks.Task SaveSysMenuAsync(string Paras, string wType, System.Data.DataTable Cursor);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DelSysMenu", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string DelSysMenu(string Paras, string wType, string wKey, string wFPARENT);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DelSysMenu", ReplyAction="*")]
        System.Threading.Tasks.Task<string> DelSysMenuAsync(string Paras, string wType, string wKey, string wFPARENT);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetSysMenu", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetSysMenu(string Paras, bool IsAll);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetSysMenu", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetSysMenuAsync(string Paras, bool IsAll);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetSystemStruct", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetSystemStruct(string Paras, bool IsAll);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetSystemStruct", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetSystemStructAsync(string Paras, bool IsAll);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetSubSysMenu", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetSubSysMenu(string Paras, string wPrgKey, string wType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetSubSysMenu", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetSubSysMenuAsync(string Paras, string wPrgKey, string wType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetUserFavorites", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetUserFavorites(string Paras, string wUserID, bool IsAll);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetUserFavorites", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetUserFavoritesAsync(string Paras, string wUserID, bool IsAll);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DelFavorites", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void DelFavorites(string Paras, string UserID, string[] UID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DelFavorites", ReplyAction="*")]
        System.Threading.Tasks.Task DelFavoritesAsync(string Paras, string UserID, string[] UID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetFavorites", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void SetFavorites(string Paras, string UserID, string ID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetFavorites", ReplyAction="*")]
        System.Threading.Tasks.Task SetFavoritesAsync(string Paras, string UserID, string ID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveUserMessage", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void SaveUserMessage(string Paras, string[] IDList, string wUser, bool IsRead);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveUserMessage", ReplyAction="*")]
        System.Threading.Tasks.Task SaveUserMessageAsync(string Paras, string[] IDList, string wUser, bool IsRead);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveDEPARAMETERS", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void SaveDEPARAMETERS(string Paras, System.Data.DataTable Cursor);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveDEPARAMETERS", ReplyAction="*")]
        System.Threading.Tasks.Task SaveDEPARAMETERSAsync(string Paras, System.Data.DataTable Cursor);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/OpenTableInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet OpenTableInfo(string Paras, string wFTableID, int wLeve);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/OpenTableInfo", ReplyAction="*")]
        System.Threading.Tasks.Task<System.Data.DataSet> OpenTableInfoAsync(string Paras, string wFTableID, int wLeve);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveStockSpaceInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string SaveStockSpaceInfo(string Paras, string SPNumber, string Cursor);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveStockSpaceInfo", ReplyAction="*")]
        System.Threading.Tasks.Task<string> SaveStockSpaceInfoAsync(string Paras, string SPNumber, string Cursor);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetStockSpaceInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetStockSpaceInfo(string Paras, string SPValue, string Cursor);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetStockSpaceInfo", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetStockSpaceInfoAsync(string Paras, string SPValue, string Cursor);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetAuxPropertyInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetAuxPropertyInfo(string Paras, string SPValue, string Cursor);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetAuxPropertyInfo", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetAuxPropertyInfoAsync(string Paras, string SPValue, string Cursor);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveAuxPropertyInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string SaveAuxPropertyInfo(string Paras, string Cursor);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveAuxPropertyInfo", ReplyAction="*")]
        System.Threading.Tasks.Task<string> SaveAuxPropertyInfoAsync(string Paras, string Cursor);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetKBDataSource", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet GetKBDataSource(string Paras, string wKBID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetKBDataSource", ReplyAction="*")]
        System.Threading.Tasks.Task<System.Data.DataSet> GetKBDataSourceAsync(string Paras, string wKBID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetKBLayout", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetKBLayout(string Paras, string wKBID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetKBLayout", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetKBLayoutAsync(string Paras, string wKBID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetOrgStructures", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetOrgStructures(string Paras);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetOrgStructures", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetOrgStructuresAsync(string Paras);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DeleteUserMessage", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void DeleteUserMessage(string Paras, string[] IDList, string wUser);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DeleteUserMessage", ReplyAction="*")]
        System.Threading.Tasks.Task DeleteUserMessageAsync(string Paras, string[] IDList, string wUser);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetLastVer", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetLastVer();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetLastVer", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetLastVerAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetPhysicalPath", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetPhysicalPath();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetPhysicalPath", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetPhysicalPathAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetDBInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetDBInfo();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetDBInfo", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetDBInfoAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetUserInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetUserInfo(string Paras, string UserID, string wType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetUserInfo", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetUserInfoAsync(string Paras, string UserID, string wType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetProductLicense", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetProductLicense();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetProductLicense", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetProductLicenseAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/OpenDataSet", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet OpenDataSet(string Paras, string PrgKey, string SQL, string Parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/OpenDataSet", ReplyAction="*")]
        System.Threading.Tasks.Task<System.Data.DataSet> OpenDataSetAsync(string Paras, string PrgKey, string SQL, string Parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetLoginInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetLoginInfo(string Paras);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetLoginInfo", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetLoginInfoAsync(string Paras);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AddLoginInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void AddLoginInfo(string Paras, string wFID, string wFComputer);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AddLoginInfo", ReplyAction="*")]
        System.Threading.Tasks.Task AddLoginInfoAsync(string Paras, string wFID, string wFComputer);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DelLoginInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void DelLoginInfo(string Paras, string wFID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DelLoginInfo", ReplyAction="*")]
        System.Threading.Tasks.Task DelLoginInfoAsync(string Paras, string wFID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetSecurityStrategy", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetSecurityStrategy(string Paras, string wUserID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetSecurityStrategy", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetSecurityStrategyAsync(string Paras, string wUserID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/APTime", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.DateTime APTime(string wType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/APTime", ReplyAction="*")]
        System.Threading.Tasks.Task<System.DateTime> APTimeAsync(string wType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetPassWord", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void SetPassWord(string Paras, string wUserID, string PassWord);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetPassWord", ReplyAction="*")]
        System.Threading.Tasks.Task SetPassWordAsync(string Paras, string wUserID, string PassWord);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetBillDefinitionInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetBillDefinitionInfo(string Paras, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetBillDefinitionInfo", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetBillDefinitionInfoAsync(string Paras, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveUserFilter", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void SaveUserFilter(string Paras, string UserFilter, string DefaultFilter, bool WhenSureSaveOnly);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveUserFilter", ReplyAction="*")]
        System.Threading.Tasks.Task SaveUserFilterAsync(string Paras, string UserFilter, string DefaultFilter, bool WhenSureSaveOnly);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ReSetUserListTemplate", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void ReSetUserListTemplate(string Paras, string wPrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ReSetUserListTemplate", ReplyAction="*")]
        System.Threading.Tasks.Task ReSetUserListTemplateAsync(string Paras, string wPrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DelUserFilter", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void DelUserFilter(string Paras, string ID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DelUserFilter", ReplyAction="*")]
        System.Threading.Tasks.Task DelUserFilterAsync(string Paras, string ID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveUserListTemplate", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void SaveUserListTemplate(string Paras, string wUserID, string wPrgKey, string wBodyID, System.Data.DataTable Cursor);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveUserListTemplate", ReplyAction="*")]
        System.Threading.Tasks.Task SaveUserListTemplateAsync(string Paras, string wUserID, string wPrgKey, string wBodyID, System.Data.DataTable Cursor);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetBaseDataGroup", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetBaseDataGroup(string Paras, string wPrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetBaseDataGroup", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetBaseDataGroupAsync(string Paras, string wPrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveBaseDataGroup", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void SaveBaseDataGroup(string Paras, string strEntity, string wPrgKey, string TableName, string wType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveBaseDataGroup", ReplyAction="*")]
        System.Threading.Tasks.Task SaveBaseDataGroupAsync(string Paras, string strEntity, string wPrgKey, string TableName, string wType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetPermissions", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void SetPermissions(string Paras, string wType, string UserRoleID, string CycleBIG, string Cycle, string PrgKey, string Function, bool IsAdd, bool isMaxSelect);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetPermissions", ReplyAction="*")]
        System.Threading.Tasks.Task SetPermissionsAsync(string Paras, string wType, string UserRoleID, string CycleBIG, string Cycle, string PrgKey, string Function, bool IsAdd, bool isMaxSelect);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetRolePermissionsAll", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetRolePermissionsAll(string Paras, string UserRoleID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetRolePermissionsAll", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetRolePermissionsAllAsync(string Paras, string UserRoleID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetPrgPermissions", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetPrgPermissions(string Paras, string UserRoleID, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetPrgPermissions", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetPrgPermissionsAsync(string Paras, string UserRoleID, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetPermissionsAll", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetPermissionsAll(string Paras, string UserID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetPermissionsAll", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetPermissionsAllAsync(string Paras, string UserID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetUserPrgPermissions", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetUserPrgPermissions(string Paras, string UserID, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetUserPrgPermissions", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetUserPrgPermissionsAsync(string Paras, string UserID, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetBillListData", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet GetBillListData(string Paras, string PrgKey, string LoadSqlInfo, string FilterExpression);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetBillListData", ReplyAction="*")]
        System.Threading.Tasks.Task<System.Data.DataSet> GetBillListDataAsync(string Paras, string PrgKey, string LoadSqlInfo, string FilterExpression);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetEmptyBillListData", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet GetEmptyBillListData(string Paras, string PrgKey, string LoadSqlInfo, string FilterExpression);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetEmptyBillListData", ReplyAction="*")]
        System.Threading.Tasks.Task<System.Data.DataSet> GetEmptyBillListDataAsync(string Paras, string PrgKey, string LoadSqlInfo, string FilterExpression);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetBillData", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        APServerClient.APServiceReference.GetBillDataResponse GetBillData(APServerClient.APServiceReference.GetBillDataRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetBillData", ReplyAction="*")]
        System.Threading.Tasks.Task<APServerClient.APServiceReference.GetBillDataResponse> GetBillDataAsync(APServerClient.APServiceReference.GetBillDataRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DelBillData", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string DelBillData(string Paras, string PrgKey, string LoadSqlInfo, string[] ValueList);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DelBillData", ReplyAction="*")]
        System.Threading.Tasks.Task<string> DelBillDataAsync(string Paras, string PrgKey, string LoadSqlInfo, string[] ValueList);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveBillData", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string SaveBillData(string Paras, string PrgKey, string LoadSqlInfo, System.Data.DataSet SaveDataSet);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveBillData", ReplyAction="*")]
        System.Threading.Tasks.Task<string> SaveBillDataAsync(string Paras, string PrgKey, string LoadSqlInfo, System.Data.DataSet SaveDataSet);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsRecordExist", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool IsRecordExist(string Paras, string TableName, string KeyList, string ValueList, string Key, string Value);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsRecordExist", ReplyAction="*")]
        System.Threading.Tasks.Task<bool> IsRecordExistAsync(string Paras, string TableName, string KeyList, string ValueList, string Key, string Value);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/PBValue", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string PBValue(string Paras, string KeyList);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/PBValue", ReplyAction="*")]
        System.Threading.Tasks.Task<string> PBValueAsync(string Paras, string KeyList);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RunSqlWithGo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void RunSqlWithGo(string Paras, string SQL);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RunSqlWithGo", ReplyAction="*")]
        System.Threading.Tasks.Task RunSqlWithGoAsync(string Paras, string SQL);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Disable", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string Disable(string Paras, string TableName, string DisableColumn, bool IsDisable, string Key, string[] ValueList, string DisplayColumn, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Disable", ReplyAction="*")]
        System.Threading.Tasks.Task<string> DisableAsync(string Paras, string TableName, string DisableColumn, bool IsDisable, string Key, string[] ValueList, string DisplayColumn, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Verify", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string Verify(string Paras, string TableName, string StatusColumn, bool IsVerify, string Key, string[] ValueList, string DisplayColumn, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Verify", ReplyAction="*")]
        System.Threading.Tasks.Task<string> VerifyAsync(string Paras, string TableName, string StatusColumn, bool IsVerify, string Key, string[] ValueList, string DisplayColumn, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Submit", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string Submit(string Paras, string TableName, string StatusColumn, bool IsSubmit, string Key, string[] ValueList, string DisplayColumn, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Submit", ReplyAction="*")]
        System.Threading.Tasks.Task<string> SubmitAsync(string Paras, string TableName, string StatusColumn, bool IsSubmit, string Key, string[] ValueList, string DisplayColumn, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Sure", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string Sure(string Paras, string TableName, string StatusColumn, bool IsSure, string Key, string[] ValueList, string DisplayColumn, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Sure", ReplyAction="*")]
        System.Threading.Tasks.Task<string> SureAsync(string Paras, string TableName, string StatusColumn, bool IsSure, string Key, string[] ValueList, string DisplayColumn, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Review", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string Review(string Paras, string TableName, string StatusColumn, bool IsReview, string Key, string[] ValueList, string DisplayColumn, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Review", ReplyAction="*")]
        System.Threading.Tasks.Task<string> ReviewAsync(string Paras, string TableName, string StatusColumn, bool IsReview, string Key, string[] ValueList, string DisplayColumn, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Final", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string Final(string Paras, string TableName, string StatusColumn, bool IsFinal, string Key, string[] ValueList, string DisplayColumn, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Final", ReplyAction="*")]
        System.Threading.Tasks.Task<string> FinalAsync(string Paras, string TableName, string StatusColumn, bool IsFinal, string Key, string[] ValueList, string DisplayColumn, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Close", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string Close(string Paras, string TableName, string StatusColumn, bool IsClose, string Key, string[] ValueList, string DisplayColumn, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Close", ReplyAction="*")]
        System.Threading.Tasks.Task<string> CloseAsync(string Paras, string TableName, string StatusColumn, bool IsClose, string Key, string[] ValueList, string DisplayColumn, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Failed", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string Failed(string Paras, string TableName, string StatusColumn, bool IsFailed, string Key, string[] ValueList, string DisplayColumn, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Failed", ReplyAction="*")]
        System.Threading.Tasks.Task<string> FailedAsync(string Paras, string TableName, string StatusColumn, bool IsFailed, string Key, string[] ValueList, string DisplayColumn, string PrgKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UploadFileByte", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string UploadFileByte(string mFileUpDownInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UploadFileByte", ReplyAction="*")]
        System.Threading.Tasks.Task<string> UploadFileByteAsync(string mFileUpDownInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetFileInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetFileInfo(string pFilePath, string pFileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetFileInfo", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetFileInfoAsync(string pFilePath, string pFileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DownloadBtye", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string DownloadBtye(string pFilePath, string pFileName, long pOffset, int pDownLength);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DownloadBtye", ReplyAction="*")]
        System.Threading.Tasks.Task<string> DownloadBtyeAsync(string pFilePath, string pFileName, long pOffset, int pDownLength);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DelServerFile", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string DelServerFile(string pFilePath, string pFileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DelServerFile", ReplyAction="*")]
        System.Threading.Tasks.Task<string> DelServerFileAsync(string pFilePath, string pFileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DoPlugOperate", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string DoPlugOperate(string Paras, string PrgKey, string Operate, string DateEntity);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DoPlugOperate", ReplyAction="*")]
        System.Threading.Tasks.Task<string> DoPlugOperateAsync(string Paras, string PrgKey, string Operate, string DateEntity);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CreateAllTaskConfig", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string CreateAllTaskConfig(string Paras);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CreateAllTaskConfig", ReplyAction="*")]
        System.Threading.Tasks.Task<string> CreateAllTaskConfigAsync(string Paras);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetMaterQty2", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        decimal GetMaterQty2(string Paras, string MaterialID, string UnitID, string BaseUnitID, decimal Qty, int iRand);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetMaterQty2", ReplyAction="*")]
        System.Threading.Tasks.Task<decimal> GetMaterQty2Async(string Paras, string MaterialID, string UnitID, string BaseUnitID, decimal Qty, int iRand);
    }
}
