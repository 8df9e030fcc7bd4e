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
}
