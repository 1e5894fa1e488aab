namespace TelnoTia.Db.Web.FileManagementWS {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class FileManagementWSSoapClient : System.ServiceModel.ClientBase<FileManagementWSSoap>, FileManagementWSSoap {
        
        public FileManagementWSSoapClient() {
        }
        
        public FileManagementWSSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public FileManagementWSSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public FileManagementWSSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public FileManagementWSSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CreateUpdateFolderResponse FileManagementWSSoap.CreateUpdateFolder(CreateUpdateFolderRequest request) {
            return base.Channel.CreateUpdateFolder(request);
        }
        
        public string CreateUpdateFolder(string folderAddress, string userAccounts, out string log) {
            CreateUpdateFolderRequest inValue = new CreateUpdateFolderRequest();
            inValue.Body = new CreateUpdateFolderRequestBody();
            inValue.Body.folderAddress = folderAddress;
            inValue.Body.userAccounts = userAccounts;
            CreateUpdateFolderResponse retVal = ((FileManagementWSSoap)(this)).CreateUpdateFolder(inValue);
            log = retVal.Body.log;
            return retVal.Body.CreateUpdateFolderResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UploadUpdateFileResponse FileManagementWSSoap.UploadUpdateFile(UploadUpdateFileRequest request) {
            return base.Channel.UploadUpdateFile(request);
        }
        
        public string UploadUpdateFile(byte[] fileData, string fileName, string folderAddress, string tags, out string log) {
            UploadUpdateFileRequest inValue = new UploadUpdateFileRequest();
            inValue.Body = new UploadUpdateFileRequestBody();
            inValue.Body.fileData = fileData;
            inValue.Body.fileName = fileName;
            inValue.Body.folderAddress = folderAddress;
            inValue.Body.tags = tags;
            UploadUpdateFileResponse retVal = ((FileManagementWSSoap)(this)).UploadUpdateFile(inValue);
            log = retVal.Body.log;
            return retVal.Body.UploadUpdateFileResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateFileTagsResponse FileManagementWSSoap.UpdateFileTags(UpdateFileTagsRequest request) {
            return base.Channel.UpdateFileTags(request);
        }
        
        public string UpdateFileTags(string fileName, string folderAddress, string tags) {
            UpdateFileTagsRequest inValue = new UpdateFileTagsRequest();
            inValue.Body = new UpdateFileTagsRequestBody();
            inValue.Body.fileName = fileName;
            inValue.Body.folderAddress = folderAddress;
            inValue.Body.tags = tags;
            UpdateFileTagsResponse retVal = ((FileManagementWSSoap)(this)).UpdateFileTags(inValue);
            return retVal.Body.UpdateFileTagsResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        DeleteFileResponse FileManagementWSSoap.DeleteFile(DeleteFileRequest request) {
            return base.Channel.DeleteFile(request);
        }
        
        public string DeleteFile(string fileName, string folderAddress) {
            DeleteFileRequest inValue = new DeleteFileRequest();
            inValue.Body = new DeleteFileRequestBody();
            inValue.Body.fileName = fileName;
            inValue.Body.folderAddress = folderAddress;
            DeleteFileResponse retVal = ((FileManagementWSSoap)(this)).DeleteFile(inValue);
            return retVal.Body.DeleteFileResult;
        }
    }
}
