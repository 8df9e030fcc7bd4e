namespace com.belrenex.diskspectra.appclient {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="com.belrenex.service.license", ConfigurationName="appclient.LicService")]
    internal interface LicService {
        
        [System.ServiceModel.OperationContractAttribute(Action="com.belrenex.service.license/LicService/Init", ReplyAction="com.belrenex.service.license/LicService/InitResponse")]
        string Init(string InitData);
        
        [System.ServiceModel.OperationContractAttribute(Action="com.belrenex.service.license/LicService/Process", ReplyAction="com.belrenex.service.license/LicService/ProcessResponse")]
        string Process(string ProcData);
        
        [System.ServiceModel.OperationContractAttribute(Action="com.belrenex.service.license/LicService/Conclude", ReplyAction="com.belrenex.service.license/LicService/ConcludeResponse")]
        string Conclude(string CloseData);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    internal partial class LicServiceClient : System.ServiceModel.ClientBase<LicService>, LicService {
        
        public LicServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string Init(string InitData) {
            return base.Channel.Init(InitData);
        }
        
        public string Process(string ProcData) {
            return base.Channel.Process(ProcData);
        }
        
        public string Conclude(string CloseData) {
            return base.Channel.Conclude(CloseData);
        }
    }
}
