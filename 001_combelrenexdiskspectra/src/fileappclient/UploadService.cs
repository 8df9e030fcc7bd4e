namespace com.belrenex.diskspectra.fileappclient {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="com.belrenex.service.upload", ConfigurationName="fileappclient.UploadService")]
    public interface UploadService {
        
        [System.ServiceModel.OperationContractAttribute(Action="com.belrenex.service.upload/UploadService/Init", ReplyAction="com.belrenex.service.upload/UploadService/InitResponse")]
        string Init(string InitData);
        
        [System.ServiceModel.OperationContractAttribute(Action="com.belrenex.service.upload/UploadService/Process", ReplyAction="com.belrenex.service.upload/UploadService/ProcessResponse")]
        string Process(string ProcData);
        
        [System.ServiceModel.OperationContractAttribute(Action="com.belrenex.service.upload/UploadService/PrepBatch", ReplyAction="com.belrenex.service.upload/UploadService/PrepBatchResponse")]
        string PrepBatch(string PrepData);
        
        [System.ServiceModel.OperationContractAttribute(Action="com.belrenex.service.upload/UploadService/PrepFile", ReplyAction="com.belrenex.service.upload/UploadService/PrepFileResponse")]
        string PrepFile(string PrepData);
        
        [System.ServiceModel.OperationContractAttribute(Action="com.belrenex.service.upload/UploadService/LoadData", ReplyAction="com.belrenex.service.upload/UploadService/LoadDataResponse")]
        string LoadData(string FileInfo, byte[] FileData);
        
        [System.ServiceModel.OperationContractAttribute(Action="com.belrenex.service.upload/UploadService/Conclude", ReplyAction="com.belrenex.service.upload/UploadService/ConcludeResponse")]
        string Conclude(string CloseData);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public partial class UploadServiceClient : System.ServiceModel.ClientBase<UploadService>, UploadService {
        
        public UploadServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string Init(string InitData) {
            return base.Channel.Init(InitData);
        }
        
        public string Process(string ProcData) {
            return base.Channel.Process(ProcData);
        }
        
        public string PrepBatch(string PrepData) {
            return base.Channel.PrepBatch(PrepData);
        }
        
        public string PrepFile(string PrepData) {
            return base.Channel.PrepFile(PrepData);
        }
        
        public string LoadData(string FileInfo, byte[] FileData) {
            return base.Channel.LoadData(FileInfo, FileData);
        }
        
        public string Conclude(string CloseData) {
            return base.Channel.Conclude(CloseData);
        }
    }
}
