namespace Rensavel.Services.RensavelCloud {
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://cloud.example", ConfigurationName="RensavelCloud.RensavelCloudServices")]
    public interface RensavelCloudServices {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cloud.example/RensavelCloudServices/UploadFile", ReplyAction="http://cloud.example/RensavelCloudServices/UploadFileResponse")]
        string UploadFile(System.IO.Stream request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cloud.example/RensavelCloudServices/DownloadFile", ReplyAction="http://cloud.example/RensavelCloudServices/DownloadFileResponse")]
        System.IO.Stream DownloadFile(string request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cloud.example/RensavelCloudServices/CloudStatus", ReplyAction="http://cloud.example/RensavelCloudServices/CloudStatusResponse")]
        string CloudStatus(string xml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cloud.example/RensavelCloudServices/AuthenticateUser", ReplyAction="http://cloud.example/RensavelCloudServices/AuthenticateUserResponse")]
        string AuthenticateUser(string xml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cloud.example/RensavelCloudServices/CreateUser", ReplyAction="http://cloud.example/RensavelCloudServices/CreateUserResponse")]
        string CreateUser(string token, string xml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cloud.example/RensavelCloudServices/ActivateUser", ReplyAction="http://cloud.example/RensavelCloudServices/ActivateUserResponse")]
        string ActivateUser(string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cloud.example/RensavelCloudServices/UpdateHardware", ReplyAction="http://cloud.example/RensavelCloudServices/UpdateHardwareResponse")]
        string UpdateHardware(string token, string xml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cloud.example/RensavelCloudServices/UpdatePointOfSale", ReplyAction="http://cloud.example/RensavelCloudServices/UpdatePointOfSaleResponse")]
        string UpdatePointOfSale(string token, string xml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cloud.example/RensavelCloudServices/GetLicenseFile", ReplyAction="http://cloud.example/RensavelCloudServices/GetLicenseFileResponse")]
        string GetLicenseFile(string token, string xml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cloud.example/RensavelCloudServices/GetUpdates", ReplyAction="http://cloud.example/RensavelCloudServices/GetUpdatesResponse")]
        string GetUpdates(string token);
    }
}

namespace Rensavel.Services.RensavelCloud {
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class RensavelCloudServicesClient : System.ServiceModel.ClientBase<RensavelCloudServices> {
        
        public RensavelCloudServicesClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string AuthenticateUser(string xml) {
            return base.Channel.AuthenticateUser(xml);
        }
        
        public string UpdateHardware(string token, string xml) {
            return base.Channel.UpdateHardware(token, xml);
        }
        
        public string GetLicenseFile(string token, string xml) {
            return base.Channel.GetLicenseFile(token, xml);
        }
        
        public string GetUpdates(string token) {
            return base.Channel.GetUpdates(token);
        }
    }
}
