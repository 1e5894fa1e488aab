namespace TelnoTia.Db.Web.FileManagementWS {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="FileManagementWS.FileManagementWSSoap")]
    public interface FileManagementWSSoap {

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CreateUpdateFolder", ReplyAction="*")]
        CreateUpdateFolderResponse CreateUpdateFolder(CreateUpdateFolderRequest request);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UploadUpdateFile", ReplyAction="*")]
        UploadUpdateFileResponse UploadUpdateFile(UploadUpdateFileRequest request);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UpdateFileTags", ReplyAction="*")]
        UpdateFileTagsResponse UpdateFileTags(UpdateFileTagsRequest request);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DeleteFile", ReplyAction="*")]
        DeleteFileResponse DeleteFile(DeleteFileRequest request);
    }
}
