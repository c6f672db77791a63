namespace APServerClient.APServiceReference {
    using System;
    using System.Diagnostics;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using System.Data;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class APServiceSoapClient : System.ServiceModel.ClientBase<APServiceSoap>, APServiceSoap {
        
        public APServiceSoapClient() {
        }
        
        public APServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }

        public void ImportSYSP03(string Paras, DataSet Cursor, bool IsALL)
        {
            base.Channel.ImportSYSP03(Paras, Cursor, IsALL);
        }

        public System.Threading.Tasks.Task ImportSYSP03Async(string Paras, DataSet Cursor, bool IsALL)
        {
            return base.Channel.ImportSYSP03Async(Paras, Cursor, IsALL);
        }

        public void ImportSYS101(string Paras, DataSet Cursor, bool IsALL)
        {
            base.Channel.ImportSYS101(Paras, Cursor, IsALL);
        }

        public System.Threading.Tasks.Task ImportSYS101Async(string Paras, DataSet Cursor, bool IsALL)
        {
            return base.Channel.ImportSYS101Async(Paras, Cursor, IsALL);
        }

        public void ImportSYSP02(string Paras, DataSet Cursor, bool IsALL)
        {
            base.Channel.ImportSYSP02(Paras, Cursor, IsALL);
        }

        public System.Threading.Tasks.Task ImportSYSP02Async(string Paras, DataSet Cursor, bool IsALL)
        {
            return base.Channel.ImportSYSP02Async(Paras, Cursor, IsALL);
        }

        public void ImportSYS201(string Paras, DataSet Cursor, bool IsALL)
        {
            base.Channel.ImportSYS201(Paras, Cursor, IsALL);
        }

        public System.Threading.Tasks.Task ImportSYS201Async(string Paras, DataSet Cursor, bool IsALL)
        {
            return base.Channel.ImportSYS201Async(Paras, Cursor, IsALL);
        }

        public void ImportSYS102(string Paras, DataSet Cursor, bool IsALL)
        {
            base.Channel.ImportSYS102(Paras, Cursor, IsALL);
        }

        public System.Threading.Tasks.Task ImportSYS102Async(string Paras, DataSet Cursor, bool IsALL)
        {
            return base.Channel.ImportSYS102Async(Paras, Cursor, IsALL);
        }

        public void ImportSYSP04(string Paras, DataSet Cursor, bool IsALL)
        {
            base.Channel.ImportSYSP04(Paras, Cursor, IsALL);
        }

        public System.Threading.Tasks.Task ImportSYSP04Async(string Paras, DataSet Cursor, bool IsALL)
        {
            return base.Channel.ImportSYSP04Async(Paras, Cursor, IsALL);
        }

        public void SaveSysMenu(string Paras, string wType, System.Data.DataTable Cursor)
        {
            base.Channel.SaveSysMenu(Paras, wType, Cursor);
        }
        
        public System.Threading.Tasks.Task SaveSysMenuAsync(string Paras, string wType, System.Data.DataTable Cursor)
        {
            return base.Channel.SaveSysMenuAsync(Paras, wType, Cursor);
        }
        
        public string DelSysMenu(string Paras, string wType, string wKey, string wFPARENT)
        {
            return base.Channel.DelSysMenu(Paras, wType, wKey, wFPARENT);
        }
        
        public System.Threading.Tasks.Task<string> DelSysMenuAsync(string Paras, string wType, string wKey, string wFPARENT)
        {
            return base.Channel.DelSysMenuAsync(Paras, wType, wKey, wFPARENT);
        }
        
        public string GetSysMenu(string Paras, bool IsAll)
        {
            return base.Channel.GetSysMenu(Paras, IsAll);
        }
        
        public System.Threading.Tasks.Task<string> GetSysMenuAsync(string Paras, bool IsAll)
        {
            return base.Channel.GetSysMenuAsync(Paras, IsAll);
        }
        
        public string GetSystemStruct(string Paras, bool IsAll)
        {
            return base.Channel.GetSystemStruct(Paras, IsAll);
        }
        
        public System.Threading.Tasks.Task<string> GetSystemStructAsync(string Paras, bool IsAll)
        {
            return base.Channel.GetSystemStructAsync(Paras, IsAll);
        }
        
        public string GetSubSysMenu(string Paras, string wPrgKey, string wType)
        {
            return base.Channel.GetSubSysMenu(Paras, wPrgKey, wType);
        }
        
        public System.Threading.Tasks.Task<string> GetSubSysMenuAsync(string Paras, string wPrgKey, string wType)
        {
            return base.Channel.GetSubSysMenuAsync(Paras, wPrgKey, wType);
        }
        
        public string GetUserFavorites(string Paras, string wUserID, bool IsAll)
        {
            return base.Channel.GetUserFavorites(Paras, wUserID, IsAll);
        }
        
        public System.Threading.Tasks.Task<string> GetUserFavoritesAsync(string Paras, string wUserID, bool IsAll)
        {
            return base.Channel.GetUserFavoritesAsync(Paras, wUserID, IsAll);
        }
        
        public void DelFavorites(string Paras, string UserID, string[] UID)
        {
            base.Channel.DelFavorites(Paras, UserID, UID);
        }
        
        public System.Threading.Tasks.Task DelFavoritesAsync(string Paras, string UserID, string[] UID)
        {
            return base.Channel.DelFavoritesAsync(Paras, UserID, UID);
        }
        
        public void SetFavorites(string Paras, string UserID, string ID)
        {
            base.Channel.SetFavorites(Paras, UserID, ID);
        }
        
        public System.Threading.Tasks.Task SetFavoritesAsync(string Paras, string UserID, string ID)
        {
            return base.Channel.SetFavoritesAsync(Paras, UserID, ID);
        }
        
        public void SaveUserMessage(string Paras, string[] IDList, string wUser, bool IsRead)
        {
            base.Channel.SaveUserMessage(Paras, IDList, wUser, IsRead);
        }
        
        public System.Threading.Tasks.Task SaveUserMessageAsync(string Paras, string[] IDList, string wUser, bool IsRead)
        {
            return base.Channel.SaveUserMessageAsync(Paras, IDList, wUser, IsRead);
        }
        
        public void SaveDEPARAMETERS(string Paras, System.Data.DataTable Cursor)
        {
            base.Channel.SaveDEPARAMETERS(Paras, Cursor);
        }
        
        public System.Threading.Tasks.Task SaveDEPARAMETERSAsync(string Paras, System.Data.DataTable Cursor)
        {
            return base.Channel.SaveDEPARAMETERSAsync(Paras, Cursor);
        }
        
        public System.Data.DataSet OpenTableInfo(string Paras, string wFTableID, int wLeve)
        {
            return base.Channel.OpenTableInfo(Paras, wFTableID, wLeve);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataSet> OpenTableInfoAsync(string Paras, string wFTableID, int wLeve)
        {
            return base.Channel.OpenTableInfoAsync(Paras, wFTableID, wLeve);
        }
        
        public string SaveStockSpaceInfo(string Paras, string SPNumber, string Cursor)
        {
            return base.Channel.SaveStockSpaceInfo(Paras, SPNumber, Cursor);
        }
        
        public System.Threading.Tasks.Task<string> SaveStockSpaceInfoAsync(string Paras, string SPNumber, string Cursor)
        {
            return base.Channel.SaveStockSpaceInfoAsync(Paras, SPNumber, Cursor);
        }
        
        public string GetStockSpaceInfo(string Paras, string SPValue, string Cursor)
        {
            return base.Channel.GetStockSpaceInfo(Paras, SPValue, Cursor);
        }
        
        public System.Threading.Tasks.Task<string> GetStockSpaceInfoAsync(string Paras, string SPValue, string Cursor)
        {
            return base.Channel.GetStockSpaceInfoAsync(Paras, SPValue, Cursor);
        }
        
        public string GetAuxPropertyInfo(string Paras, string SPValue, string Cursor)
        {
            return base.Channel.GetAuxPropertyInfo(Paras, SPValue, Cursor);
        }
        
        public System.Threading.Tasks.Task<string> GetAuxPropertyInfoAsync(string Paras, string SPValue, string Cursor)
        {
            return base.Channel.GetAuxPropertyInfoAsync(Paras, SPValue, Cursor);
        }
        
        public string SaveAuxPropertyInfo(string Paras, string Cursor)
        {
            return base.Channel.SaveAuxPropertyInfo(Paras, Cursor);
        }
        
        public System.Threading.Tasks.Task<string> SaveAuxPropertyInfoAsync(string Paras, string Cursor)
        {
            return base.Channel.SaveAuxPropertyInfoAsync(Paras, Cursor);
        }
        
        public System.Data.DataSet GetKBDataSource(string Paras, string wKBID)
        {
            return base.Channel.GetKBDataSource(Paras, wKBID);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataSet> GetKBDataSourceAsync(string Paras, string wKBID)
        {
            return base.Channel.GetKBDataSourceAsync(Paras, wKBID);
        }
        
        public string GetKBLayout(string Paras, string wKBID)
        {
            return base.Channel.GetKBLayout(Paras, wKBID);
        }
        
        public System.Threading.Tasks.Task<string> GetKBLayoutAsync(string Paras, string wKBID)
        {
            return base.Channel.GetKBLayoutAsync(Paras, wKBID);
        }
        
        public string GetOrgStructures(string Paras)
        {
            return base.Channel.GetOrgStructures(Paras);
        }
        
        public System.Threading.Tasks.Task<string> GetOrgStructuresAsync(string Paras)
        {
            return base.Channel.GetOrgStructuresAsync(Paras);
        }
        
        public void DeleteUserMessage(string Paras, string[] IDList, string wUser)
        {
            base.Channel.DeleteUserMessage(Paras, IDList, wUser);
        }
        
        public System.Threading.Tasks.Task DeleteUserMessageAsync(string Paras, string[] IDList, string wUser)
        {
            return base.Channel.DeleteUserMessageAsync(Paras, IDList, wUser);
        }
        
        public string GetLastVer()
        {
            return base.Channel.GetLastVer();
        }
        
        public System.Threading.Tasks.Task<string> GetLastVerAsync()
        {
            return base.Channel.GetLastVerAsync();
        }
        
        public string GetPhysicalPath()
        {
            return base.Channel.GetPhysicalPath();
        }
        
        public System.Threading.Tasks.Task<string> GetPhysicalPathAsync()
        {
            return base.Channel.GetPhysicalPathAsync();
        }
        
        public string GetDBInfo()
        {
            return base.Channel.GetDBInfo();
        }
        
        public System.Threading.Tasks.Task<string> GetDBInfoAsync()
        {
            return base.Channel.GetDBInfoAsync();
        }
        
        public string GetUserInfo(string Paras, string UserID, string wType)
        {
            return base.Channel.GetUserInfo(Paras, UserID, wType);
        }
        
        public System.Threading.Tasks.Task<string> GetUserInfoAsync(string Paras, string UserID, string wType)
        {
            return base.Channel.GetUserInfoAsync(Paras, UserID, wType);
        }
        
        public string GetProductLicense()
        {
            return base.Channel.GetProductLicense();
        }
        
        public System.Threading.Tasks.Task<string> GetProductLicenseAsync()
        {
            return base.Channel.GetProductLicenseAsync();
        }
        
        public System.Data.DataSet OpenDataSet(string Paras, string PrgKey, string SQL, string Parameters)
        {
            return base.Channel.OpenDataSet(Paras, PrgKey, SQL, Parameters);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataSet> OpenDataSetAsync(string Paras, string PrgKey, string SQL, string Parameters)
        {
            return base.Channel.OpenDataSetAsync(Paras, PrgKey, SQL, Parameters);
        }
        
        public string GetLoginInfo(string Paras)
        {
            return base.Channel.GetLoginInfo(Paras);
        }
        
        public System.Threading.Tasks.Task<string> GetLoginInfoAsync(string Paras)
        {
            return base.Channel.GetLoginInfoAsync(Paras);
        }
        
        public void AddLoginInfo(string Paras, string wFID, string wFComputer)
        {
            base.Channel.AddLoginInfo(Paras, wFID, wFComputer);
        }
        
        public System.Threading.Tasks.Task AddLoginInfoAsync(string Paras, string wFID, string wFComputer)
        {
            return base.Channel.AddLoginInfoAsync(Paras, wFID, wFComputer);
        }
        
        public void DelLoginInfo(string Paras, string wFID)
        {
            base.Channel.DelLoginInfo(Paras, wFID);
        }
        
        public System.Threading.Tasks.Task DelLoginInfoAsync(string Paras, string wFID)
        {
            return base.Channel.DelLoginInfoAsync(Paras, wFID);
        }
        
        public string GetSecurityStrategy(string Paras, string wUserID)
        {
            return base.Channel.GetSecurityStrategy(Paras, wUserID);
        }
        
        public System.Threading.Tasks.Task<string> GetSecurityStrategyAsync(string Paras, string wUserID)
        {
            return base.Channel.GetSecurityStrategyAsync(Paras, wUserID);
        }
        
        public System.DateTime APTime(string wType)
        {
            return base.Channel.APTime(wType);
        }
        
        public System.Threading.Tasks.Task<System.DateTime> APTimeAsync(string wType)
        {
            return base.Channel.APTimeAsync(wType);
        }
        
        public void SetPassWord(string Paras, string wUserID, string PassWord)
        {
            base.Channel.SetPassWord(Paras, wUserID, PassWord);
        }
        
        public System.Threading.Tasks.Task SetPassWordAsync(string Paras, string wUserID, string PassWord)
        {
            return base.Channel.SetPassWordAsync(Paras, wUserID, PassWord);
        }
        
        public string GetBillDefinitionInfo(string Paras, string PrgKey)
        {
            return base.Channel.GetBillDefinitionInfo(Paras, PrgKey);
        }
        
        public System.Threading.Tasks.Task<string> GetBillDefinitionInfoAsync(string Paras, string PrgKey)
        {
            return base.Channel.GetBillDefinitionInfoAsync(Paras, PrgKey);
        }
        
        public void SaveUserFilter(string Paras, string UserFilter, string DefaultFilter, bool WhenSureSaveOnly)
        {
            base.Channel.SaveUserFilter(Paras, UserFilter, DefaultFilter, WhenSureSaveOnly);
        }
        
        public System.Threading.Tasks.Task SaveUserFilterAsync(string Paras, string UserFilter, string DefaultFilter, bool WhenSureSaveOnly)
        {
            return base.Channel.SaveUserFilterAsync(Paras, UserFilter, DefaultFilter, WhenSureSaveOnly);
        }
        
        public void ReSetUserListTemplate(string Paras, string wPrgKey)
        {
            base.Channel.ReSetUserListTemplate(Paras, wPrgKey);
        }
        
        public System.Threading.Tasks.Task ReSetUserListTemplateAsync(string Paras, string wPrgKey)
        {
            return base.Channel.ReSetUserListTemplateAsync(Paras, wPrgKey);
        }
        
        public void DelUserFilter(string Paras, string ID)
        {
            base.Channel.DelUserFilter(Paras, ID);
        }
        
        public System.Threading.Tasks.Task DelUserFilterAsync(string Paras, string ID)
        {
            return base.Channel.DelUserFilterAsync(Paras, ID);
        }
        
        public void SaveUserListTemplate(string Paras, string wUserID, string wPrgKey, string wBodyID, System.Data.DataTable Cursor)
        {
            base.Channel.SaveUserListTemplate(Paras, wUserID, wPrgKey, wBodyID, Cursor);
        }
        
        public System.Threading.Tasks.Task SaveUserListTemplateAsync(string Paras, string wUserID, string wPrgKey, string wBodyID, System.Data.DataTable Cursor)
        {
            return base.Channel.SaveUserListTemplateAsync(Paras, wUserID, wPrgKey, wBodyID, Cursor);
        }
        
        public string GetBaseDataGroup(string Paras, string wPrgKey)
        {
            return base.Channel.GetBaseDataGroup(Paras, wPrgKey);
        }
        
        public System.Threading.Tasks.Task<string> GetBaseDataGroupAsync(string Paras, string wPrgKey)
        {
            return base.Channel.GetBaseDataGroupAsync(Paras, wPrgKey);
        }
        
        public void SaveBaseDataGroup(string Paras, string strEntity, string wPrgKey, string TableName, string wType)
        {
            base.Channel.SaveBaseDataGroup(Paras, strEntity, wPrgKey, TableName, wType);
        }
        
        public System.Threading.Tasks.Task SaveBaseDataGroupAsync(string Paras, string strEntity, string wPrgKey, string TableName, string wType)
        {
            return base.Channel.SaveBaseDataGroupAsync(Paras, strEntity, wPrgKey, TableName, wType);
        }
        
        public void SetPermissions(string Paras, string wType, string UserRoleID, string CycleBIG, string Cycle, string PrgKey, string Function, bool IsAdd, bool isMaxSelect)
        {
            base.Channel.SetPermissions(Paras, wType, UserRoleID, CycleBIG, Cycle, PrgKey, Function, IsAdd, isMaxSelect);
        }
        
        public System.Threading.Tasks.Task SetPermissionsAsync(string Paras, string wType, string UserRoleID, string CycleBIG, string Cycle, string PrgKey, string Function, bool IsAdd, bool isMaxSelect)
        {
            return base.Channel.SetPermissionsAsync(Paras, wType, UserRoleID, CycleBIG, Cycle, PrgKey, Function, IsAdd, isMaxSelect);
        }
        
        public string GetRolePermissionsAll(string Paras, string UserRoleID)
        {
            return base.Channel.GetRolePermissionsAll(Paras, UserRoleID);
        }
        
        public System.Threading.Tasks.Task<string> GetRolePermissionsAllAsync(string Paras, string UserRoleID)
        {
            return base.Channel.GetRolePermissionsAllAsync(Paras, UserRoleID);
        }
        
        public string GetPrgPermissions(string Paras, string UserRoleID, string PrgKey)
        {
            return base.Channel.GetPrgPermissions(Paras, UserRoleID, PrgKey);
        }
        
        public System.Threading.Tasks.Task<string> GetPrgPermissionsAsync(string Paras, string UserRoleID, string PrgKey)
        {
            return base.Channel.GetPrgPermissionsAsync(Paras, UserRoleID, PrgKey);
        }
        
        public string GetPermissionsAll(string Paras, string UserID)
        {
            return base.Channel.GetPermissionsAll(Paras, UserID);
        }
        
        public System.Threading.Tasks.Task<string> GetPermissionsAllAsync(string Paras, string UserID)
        {
            return base.Channel.GetPermissionsAllAsync(Paras, UserID);
        }
        
        public string GetUserPrgPermissions(string Paras, string UserID, string PrgKey)
        {
            return base.Channel.GetUserPrgPermissions(Paras, UserID, PrgKey);
        }
        
        public System.Threading.Tasks.Task<string> GetUserPrgPermissionsAsync(string Paras, string UserID, string PrgKey)
        {
            return base.Channel.GetUserPrgPermissionsAsync(Paras, UserID, PrgKey);
        }
        
        public System.Data.DataSet GetBillListData(string Paras, string PrgKey, string LoadSqlInfo, string FilterExpression)
        {
            return base.Channel.GetBillListData(Paras, PrgKey, LoadSqlInfo, FilterExpression);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataSet> GetBillListDataAsync(string Paras, string PrgKey, string LoadSqlInfo, string FilterExpression)
        {
            return base.Channel.GetBillListDataAsync(Paras, PrgKey, LoadSqlInfo, FilterExpression);
        }
        
        public System.Data.DataSet GetEmptyBillListData(string Paras, string PrgKey, string LoadSqlInfo, string FilterExpression)
        {
            return base.Channel.GetEmptyBillListData(Paras, PrgKey, LoadSqlInfo, FilterExpression);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataSet> GetEmptyBillListDataAsync(string Paras, string PrgKey, string LoadSqlInfo, string FilterExpression)
        {
            return base.Channel.GetEmptyBillListDataAsync(Paras, PrgKey, LoadSqlInfo, FilterExpression);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetBillDataResponse APServiceSoap.GetBillData(GetBillDataRequest request) {
            return base.Channel.GetBillData(request);
        }
        
        public System.Data.DataSet GetBillData(string Paras, string PrgKey, string LoadSqlInfo, string FilterExpression, string SortExpression, ref bool IsLast) {
            GetBillDataRequest inValue = new GetBillDataRequest();
            inValue.Paras = Paras;
            inValue.PrgKey = PrgKey;
            inValue.LoadSqlInfo = LoadSqlInfo;
            inValue.FilterExpression = FilterExpression;
            inValue.SortExpression = SortExpression;
            inValue.IsLast = IsLast;
            GetBillDataResponse retVal = ((APServiceSoap)(this)).GetBillData(inValue);
            IsLast = retVal.IsLast;
            return retVal.GetBillDataResult;
        }
        
        public System.Threading.Tasks.Task<GetBillDataResponse> GetBillDataAsync(GetBillDataRequest request) {
            return base.Channel.GetBillDataAsync(request);
        }
        
        public string DelBillData(string Paras, string PrgKey, string LoadSqlInfo, string[] ValueList)
        {
            return base.Channel.DelBillData(Paras, PrgKey, LoadSqlInfo, ValueList);
        }
        
        public System.Threading.Tasks.Task<string> DelBillDataAsync(string Paras, string PrgKey, string LoadSqlInfo, string[] ValueList)
        {
            return base.Channel.DelBillDataAsync(Paras, PrgKey, LoadSqlInfo, ValueList);
        }
        
        public string SaveBillData(string Paras, string PrgKey, string LoadSqlInfo, System.Data.DataSet SaveDataSet)
        {
            return base.Channel.SaveBillData(Paras, PrgKey, LoadSqlInfo, SaveDataSet);
        }
        
        public System.Threading.Tasks.Task<string> SaveBillDataAsync(string Paras, string PrgKey, string LoadSqlInfo, System.Data.DataSet SaveDataSet)
        {
            return base.Channel.SaveBillDataAsync(Paras, PrgKey, LoadSqlInfo, SaveDataSet);
        }
        
        public bool IsRecordExist(string Paras, string TableName, string KeyList, string ValueList, string Key, string Value)
        {
            return base.Channel.IsRecordExist(Paras, TableName, KeyList, ValueList, Key, Value);
        }
        
        public System.Threading.Tasks.Task<bool> IsRecordExistAsync(string Paras, string TableName, string KeyList, string ValueList, string Key, string Value)
        {
            return base.Channel.IsRecordExistAsync(Paras, TableName, KeyList, ValueList, Key, Value);
        }
        
        public string PBValue(string Paras, string KeyList)
        {
            return base.Channel.PBValue(Paras, KeyList);
        }
        
        public System.Threading.Tasks.Task<string> PBValueAsync(string Paras, string KeyList)
        {
            return base.Channel.PBValueAsync(Paras, KeyList);
        }
        
        public void RunSqlWithGo(string Paras, string SQL)
        {
            base.Channel.RunSqlWithGo(Paras, SQL);
        }
        
        public System.Threading.Tasks.Task RunSqlWithGoAsync(string Paras, string SQL)
        {
            return base.Channel.RunSqlWithGoAsync(Paras, SQL);
        }
        
        public string Disable(string Paras, string TableName, string DisableColumn, bool IsDisable, string Key, string[] ValueList, string DisplayColumn, string PrgKey)
        {
            return base.Channel.Disable(Paras, TableName, DisableColumn, IsDisable, Key, ValueList, DisplayColumn, PrgKey);
        }
        
        public System.Threading.Tasks.Task<string> DisableAsync(string Paras, string TableName, string DisableColumn, bool IsDisable, string Key, string[] ValueList, string DisplayColumn, string PrgKey)
        {
            return base.Channel.DisableAsync(Paras, TableName, DisableColumn, IsDisable, Key, ValueList, DisplayColumn, PrgKey);
        }
        
        public string Verify(string Paras, string TableName, string StatusColumn, bool IsVerify, string Key, string[] ValueList, string DisplayColumn, string PrgKey)
        {
            return base.Channel.Verify(Paras, TableName, StatusColumn, IsVerify, Key, ValueList, DisplayColumn, PrgKey);
        }
        
        public System.Threading.Tasks.Task<string> VerifyAsync(string Paras, string TableName, string StatusColumn, bool IsVerify, string Key, string[] ValueList, string DisplayColumn, string PrgKey)
        {
            return base.Channel.VerifyAsync(Paras, TableName, StatusColumn, IsVerify, Key, ValueList, DisplayColumn, PrgKey);
        }
        
        public string Submit(string Paras, string TableName, string StatusColumn, bool IsSubmit, string Key, string[] ValueList, string DisplayColumn, string PrgKey)
        {
            return base.Channel.Submit(Paras, TableName, StatusColumn, IsSubmit, Key, ValueList, DisplayColumn, PrgKey);
        }
        
        public System.Threading.Tasks.Task<string> SubmitAsync(string Paras, string TableName, string StatusColumn, bool IsSubmit, string Key, string[] ValueList, string DisplayColumn, string PrgKey)
        {
            return base.Channel.SubmitAsync(Paras, TableName, StatusColumn, IsSubmit, Key, ValueList, DisplayColumn, PrgKey);
        }
        
        public string Sure(string Paras, string TableName, string StatusColumn, bool IsSure, string Key, string[] ValueList, string DisplayColumn, string PrgKey)
        {
            return base.Channel.Sure(Paras, TableName, StatusColumn, IsSure, Key, ValueList, DisplayColumn, PrgKey);
        }
        
        public System.Threading.Tasks.Task<string> SureAsync(string Paras, string TableName, string StatusColumn, bool IsSure, string Key, string[] ValueList, string DisplayColumn, string PrgKey)
        {
            return base.Channel.SureAsync(Paras, TableName, StatusColumn, IsSure, Key, ValueList, DisplayColumn, PrgKey);
        }
        
        public string Review(string Paras, string TableName, string StatusColumn, bool IsReview, string Key, string[] ValueList, string DisplayColumn, string PrgKey)
        {
            return base.Channel.Review(Paras, TableName, StatusColumn, IsReview, Key, ValueList, DisplayColumn, PrgKey);
        }
        
        public System.Threading.Tasks.Task<string> ReviewAsync(string Paras, string TableName, string StatusColumn, bool IsReview, string Key, string[] ValueList, string DisplayColumn, string PrgKey)
        {
            return base.Channel.ReviewAsync(Paras, TableName, StatusColumn, IsReview, Key, ValueList, DisplayColumn, PrgKey);
        }
        
        public string Final(string Paras, string TableName, string StatusColumn, bool IsFinal, string Key, string[] ValueList, string DisplayColumn, string PrgKey)
        {
            return base.Channel.Final(Paras, TableName, StatusColumn, IsFinal, Key, ValueList, DisplayColumn, PrgKey);
        }
        
        public System.Threading.Tasks.Task<string> FinalAsync(string Paras, string TableName, string StatusColumn, bool IsFinal, string Key, string[] ValueList, string DisplayColumn, string PrgKey)
        {
            return base.Channel.FinalAsync(Paras, TableName, StatusColumn, IsFinal, Key, ValueList, DisplayColumn, PrgKey);
        }
        
        public string Close(string Paras, string TableName, string StatusColumn, bool IsClose, string Key, string[] ValueList, string DisplayColumn, string PrgKey)
        {
            return base.Channel.Close(Paras, TableName, StatusColumn, IsClose, Key, ValueList, DisplayColumn, PrgKey);
        }
        
        public System.Threading.Tasks.Task<string> CloseAsync(string Paras, string TableName, string StatusColumn, bool IsClose, string Key, string[] ValueList, string DisplayColumn, string PrgKey)
        {
            return base.Channel.CloseAsync(Paras, TableName, StatusColumn, IsClose, Key, ValueList, DisplayColumn, PrgKey);
        }
        
        public string Failed(string Paras, string TableName, string StatusColumn, bool IsFailed, string Key, string[] ValueList, string DisplayColumn, string PrgKey)
        {
            return base.Channel.Failed(Paras, TableName, StatusColumn, IsFailed, Key, ValueList, DisplayColumn, PrgKey);
        }
        
        public System.Threading.Tasks.Task<string> FailedAsync(string Paras, string TableName, string StatusColumn, bool IsFailed, string Key, string[] ValueList, string DisplayColumn, string PrgKey)
        {
            return base.Channel.FailedAsync(Paras, TableName, StatusColumn, IsFailed, Key, ValueList, DisplayColumn, PrgKey);
        }
        
        public string UploadFileByte(string mFileUpDownInfo)
        {
            return base.Channel.UploadFileByte(mFileUpDownInfo);
        }
        
        public System.Threading.Tasks.Task<string> UploadFileByteAsync(string mFileUpDownInfo)
        {
            return base.Channel.UploadFileByteAsync(mFileUpDownInfo);
        }
        
        public string GetFileInfo(string pFilePath, string pFileName)
        {
            return base.Channel.GetFileInfo(pFilePath, pFileName);
        }
        
        public System.Threading.Tasks.Task<string> GetFileInfoAsync(string pFilePath, string pFileName)
        {
            return base.Channel.GetFileInfoAsync(pFilePath, pFileName);
        }
        
        public string DownloadBtye(string pFilePath, string pFileName, long pOffset, int pDownLength)
        {
            return base.Channel.DownloadBtye(pFilePath, pFileName, pOffset, pDownLength);
        }
        
        public System.Threading.Tasks.Task<string> DownloadBtyeAsync(string pFilePath, string pFileName, long pOffset, int pDownLength)
        {
            return base.Channel.DownloadBtyeAsync(pFilePath, pFileName, pOffset, pDownLength);
        }
        
        public string DelServerFile(string pFilePath, string pFileName)
        {
            return base.Channel.DelServerFile(pFilePath, pFileName);
        }
        
        public System.Threading.Tasks.Task<string> DelServerFileAsync(string pFilePath, string pFileName)
        {
            return base.Channel.DelServerFileAsync(pFilePath, pFileName);
        }
        
        public string DoPlugOperate(string Paras, string PrgKey, string Operate, string DateEntity)
        {
            return base.Channel.DoPlugOperate(Paras, PrgKey, Operate, DateEntity);
        }
        
        public System.Threading.Tasks.Task<string> DoPlugOperateAsync(string Paras, string PrgKey, string Operate, string DateEntity)
        {
            return base.Channel.DoPlugOperateAsync(Paras, PrgKey, Operate, DateEntity);
        }
        
        public string CreateAllTaskConfig(string Paras)
        {
            return base.Channel.CreateAllTaskConfig(Paras);
        }
        
        public System.Threading.Tasks.Task<string> CreateAllTaskConfigAsync(string Paras)
        {
            return base.Channel.CreateAllTaskConfigAsync(Paras);
        }
        
        public decimal GetMaterQty2(string Paras, string MaterialID, string UnitID, string BaseUnitID, decimal Qty, int iRand)
        {
            return base.Channel.GetMaterQty2(Paras, MaterialID, UnitID, BaseUnitID, Qty, iRand);
        }
        
        public System.Threading.Tasks.Task<decimal> GetMaterQty2Async(string Paras, string MaterialID, string UnitID, string BaseUnitID, decimal Qty, int iRand)
        {
            return base.Channel.GetMaterQty2Async(Paras, MaterialID, UnitID, BaseUnitID, Qty, iRand);
        }
    }
}
