/*
 * The WCF wrapped response for GetBillData: a DataSet result serialized first, then the IsLast
 * flag, in the tempuri.org namespace.
 */
namespace APServerClient.APServiceReference {
    
    
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetBillDataResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class GetBillDataResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public System.Data.DataSet GetBillDataResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public bool IsLast;
    }
}
