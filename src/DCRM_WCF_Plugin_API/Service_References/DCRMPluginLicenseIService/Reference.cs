/// <remarks/>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[global::System.ServiceModel.ServiceContractAttribute(ConfigurationName="DCRMPluginLicenseIService")]
public interface DCRMPluginLicenseIService {
    
    /// <summary>
    /// Action and ReplyAction must match the service's own operation names; the synchronous and
    /// Task-based forms share one Action, so they are the same wire operation.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DCRMPluginLicenseIService/AddPluginLicenseKey", ReplyAction="http://tempuri.org/DCRMPluginLicenseIService/AddPluginLicenseKeyResponse")]
    string AddPluginLicenseKey(string encryptedData, string templicensekey, string crmzoneid);

    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DCRMPluginLicenseIService/AddPluginLicenseKey", ReplyAction="http://tempuri.org/DCRMPluginLicenseIService/AddPluginLicenseKeyResponse")]
    global::System.Threading.Tasks.Task<string> AddPluginLicenseKeyAsync(string encryptedData, string templicensekey, string crmzoneid);
    
    /// <summary>
    /// Sends seven strings and returns the service's reply as one string; any parsing of that reply
    /// is left to the caller.
    /// </summary>
    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DCRMPluginLicenseIService/GetLicenseKey", ReplyAction="http://tempuri.org/DCRMPluginLicenseIService/GetLicenseKeyResponse")]
    string GetLicenseKey(string firstname, string lastname, string email, string domain, string sku, string licencetype, string crmzoneid);

    [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/DCRMPluginLicenseIService/GetLicenseKey", ReplyAction="http://tempuri.org/DCRMPluginLicenseIService/GetLicenseKeyResponse")]
    global::System.Threading.Tasks.Task<string> GetLicenseKeyAsync(string firstname, string lastname, string email, string domain, string sku, string licencetype, string crmzoneid);
}

/// <remarks/>
[global::System.Diagnostics.DebuggerStepThroughAttribute()]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public partial class DCRMPluginLicenseIServiceClient : global::System.ServiceModel.ClientBase<DCRMPluginLicenseIService>, DCRMPluginLicenseIService {
    
    /// <summary>
    /// With no arguments, ClientBase looks up the endpoint in configuration under the contract's
    /// ConfigurationName, so that entry must exist or construction fails.
    /// </summary>
    public DCRMPluginLicenseIServiceClient() {
    }
    
    /// <summary>
    /// Takes the binding and address directly, so no configuration entry is needed.
    /// </summary>
    public DCRMPluginLicenseIServiceClient(global::System.ServiceModel.Channels.Binding binding, global::System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress) {
    }
    
    /// <summary>
    /// Each method forwards to base.Channel, the proxy channel ClientBase opens on first use; a
    /// service fault surfaces here as a FaultException and a transport failure as a
    /// CommunicationException.
    /// </summary>
    public string AddPluginLicenseKey(string encryptedData, string templicensekey, string crmzoneid) {
        return base.Channel.AddPluginLicenseKey(encryptedData, templicensekey, crmzoneid);
    }
    
    /// <summary>
    /// Returns at once with a Task that completes when the reply arrives; faults are rethrown when
    /// the Task is awaited.
    /// </summary>
    public global::System.Threading.Tasks.Task<string> AddPluginLicenseKeyAsync(string encryptedData, string templicensekey, string crmzoneid) {
        return base.Channel.AddPluginLicenseKeyAsync(encryptedData, templicensekey, crmzoneid);
    }
    
    public string GetLicenseKey(string firstname, string lastname, string email, string domain, string sku, string licencetype, string crmzoneid) {
        return base.Channel.GetLicenseKey(firstname, lastname, email, domain, sku, licencetype, crmzoneid);
    }
    
    public global::System.Threading.Tasks.Task<string> GetLicenseKeyAsync(string firstname, string lastname, string email, string domain, string sku, string licencetype, string crmzoneid) {
        return base.Channel.GetLicenseKeyAsync(firstname, lastname, email, domain, sku, licencetype, crmzoneid);
    }
}
