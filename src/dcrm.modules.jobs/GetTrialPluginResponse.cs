using System;

namespace Microsoft.Crm.Sdk.Samples
{
    public class GetTrialPluginResponse
    {
        public string LicenseKey { get; set; }
        public string EncryptedData { get; set; }
        public string SKU { get; set; }
        public string Domain { get; set; }

        public bool IsSuccess { get; set; }
        public bool IsTrial { get; set; }
        public bool IsActive { get; set; }
        public string ExpiryDate { get; set; }
        public string LicenseStatus { get; set; }
        public string Message { get; set; }

        public int allowed_user_count { get; set; }
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(ConfigurationName = "DCRMPluginLicenseIService")]
public interface DCRMPluginLicenseIService
{

    [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/DCRMPluginLicenseIService/AddPluginLicenseKey", ReplyAction = "http://tempuri.org/DCRMPluginLicenseIService/AddPluginLicenseKeyResponse")]
    string AddPluginLicenseKey(string encryptedData, string templicensekey, string crmzoneid);

    [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/DCRMPluginLicenseIService/AddPluginLicenseKey", ReplyAction = "http://tempuri.org/DCRMPluginLicenseIService/AddPluginLicenseKeyResponse")]
    System.Threading.Tasks.Task<string> AddPluginLicenseKeyAsync(string encryptedData, string templicensekey, string crmzoneid);

    [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/DCRMPluginLicenseIService/GetLicenseKey", ReplyAction = "http://tempuri.org/DCRMPluginLicenseIService/GetLicenseKeyResponse")]
    string GetLicenseKey(string firstname, string lastname, string email, string domain, string sku, string licencetype, string crmzoneid);

    [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/DCRMPluginLicenseIService/GetLicenseKey", ReplyAction = "http://tempuri.org/DCRMPluginLicenseIService/GetLicenseKeyResponse")]
    System.Threading.Tasks.Task<string> GetLicenseKeyAsync(string firstname, string lastname, string email, string domain, string sku, string licencetype, string crmzoneid);
}
