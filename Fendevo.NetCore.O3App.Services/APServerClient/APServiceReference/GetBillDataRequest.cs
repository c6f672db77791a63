/*
 * The WCF wrapped request message for the GetBillData operation, in the tempuri.org namespace. Its
 * six body members, from Paras through IsLast, are serialized in the order their Order values
 * give, 0 to 5.
 */
namespace APServerClient.APServiceReference {
    
    
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetBillData", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class GetBillDataRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public string Paras;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string PrgKey;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public string LoadSqlInfo;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=3)]
        public string FilterExpression;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=4)]
        public string SortExpression;
        
        /// <summary>
        /// IsLast is sent with the request, and the response below returns an IsLast flag of its
        /// own.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=5)]
        public bool IsLast;
    }
}
