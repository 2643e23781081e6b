namespace Microsoft.Crm.Sdk.Samples
{
    using System;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System.Text;
    using System.Security.Cryptography;
    using System.IO;
    using System.Runtime.Serialization.Json;
    using System.ServiceModel;


    /// <summary>
    /// CheckUser Plugin.
    /// </summary>    
    public class CheckUser : IPlugin
    {
        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <remarks>
        /// For improved performance, Microsoft Dynamics CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // The InputParameters collection contains all the data passed in the message request.
            if (context.InputParameters.Contains("Target") &&
                context.InputParameters["Target"] is EntityReference)
            {
                // Obtain the target entity reference from the input parameters.
                EntityReference Target = (EntityReference)context.InputParameters["Target"];

                try
                {
                    // Obtain the organization service reference.
                    IOrganizationServiceFactory servicefactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    IOrganizationService service = servicefactory.CreateOrganizationService(context.UserId);
                    Guid ID = Target.Id;


                    var result = false;

                    var query = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "new_briritiadata",
                        ColumnSet = new ColumnSet(new string[] { "new_product", "new_ids", "new_briritiadataid", "new_data", "new_value" }),
                        Criteria =
                            {
                                Conditions =
                                    {
                                        new ConditionExpression("new_briritiadataid",ConditionOperator.Equal, ID)
                                    }
                            }

                    };

                    var user = context.UserId.ToString();
                    if (user != "" && user != null)
                    {
                        user = user.Replace("{", "");
                        user = user.Replace("}", "");
                    }

                    var license = service.RetrieveMultiple(query).Entities;

                    if (license.Count > 0)
                    {
                        if (license[0].Attributes.Contains("new_value") && license[0].Attributes["new_value"] != null)
                        {
                            var dencryptionvalue = Convert.ToString(license[0].Attributes["new_value"]);

                            var dencrypteddecryption = DecryptString(dencryptionvalue);

                            DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(JSONLicense));
                            MemoryStream stream1 = new MemoryStream(Encoding.UTF8.GetBytes(dencrypteddecryption));
                            JSONLicense x = (JSONLicense)s.ReadObject(stream1);
                            if (x.IsActive)
                            {
                                if (x.ExpiryDate != null && x.ExpiryDate != "")
                                {
                                    var yr = Convert.ToInt32(x.ExpiryDate.Split('-')[0]);
                                    var mn = Convert.ToInt32(x.ExpiryDate.Split('-')[1]);
                                    var dy = Convert.ToInt32(x.ExpiryDate.Split('-')[2]);

                                    DateTime Expirydate = new DateTime(yr, mn, dy);
                                    DateTime today = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);

                                    if (today > Expirydate)
                                    {
                                        x.IsActive = false;
                                        MemoryStream stream2 = new MemoryStream();
                                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(JSONLicense));
                                        ser.WriteObject(stream2, x);
                                        stream2.Position = 0;
                                        StreamReader sr = new StreamReader(stream2);
                                        var dencrypteddeck = sr.ReadToEnd();

                                        var encrypteddec = EncryptString(dencrypteddeck);
                                        Guid g = new Guid(license[0].Attributes["new_briritiadataid"].ToString());
                                        Entity acc = service.Retrieve("new_briritiadata", g, new ColumnSet("new_product", "new_value"));
                                        acc["new_value"] = encrypteddec;
                                        service.Update(acc);
                                        result = false;
                                    }
                                    else
                                    {
                                        result = true;
                                    }
                                }
                                else
                                {
                                    result = true;
                                }
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        else
                        {
                            result = false;
                        }



                    }
                    else
                    {
                        result = false;
                    }








                    if (result)
                    {

                        if (license.Count > 0)
                        {


                            try
                            {

                                if (license[0].Attributes.Contains("new_data"))
                                {

                                    string cipherText = license[0].Attributes["new_data"].ToString();
                                    string backCipherText = DecryptString(cipherText);
                                    string backString = backCipherText;
                                    string[] split = backString.Split(',');
                                    var sample = false;
                                    for (int i = 0; i < split.Length; i++)
                                    {
                                        if (split[i] == user)
                                        {
                                            sample = true;

                                        }
                                    }

                                    if (sample)
                                    {
                                        context.OutputParameters["Response"] = "Access";
                                    }
                                    else
                                    {
                                        context.OutputParameters["Response"] = "Error";
                                    }


                                }
                                else
                                {
                                    context.OutputParameters["Response"] = "new_data Null";
                                }
                            }
                            catch (Exception es)
                            {
                                tracer.Trace("{0}", es.ToString());
                                context.OutputParameters["Response"] = "Catch Error 1";
                            }
                            finally
                            { }

                        }
                        else
                        {
                            context.OutputParameters["Response"] = "RecordNull";
                        }

                    }
                    else
                    {
                        context.OutputParameters["Response"] = "Not";
                    }

                }
                catch (Exception es)
                {
                    tracer.Trace("{0}", es.ToString());
                    context.OutputParameters["Response"] = "Catch Error 2";
                }
            }
        }

        public string EncryptString(string plainText)
        {
            string EncriptionKey = "YOUR_ENCRYPTION_KEY";
            using (SHA256 mySHA256 = SHA256.Create())
            {
                byte[] key = mySHA256.ComputeHash(Encoding.ASCII.GetBytes(EncriptionKey));
                byte[] iv = new byte[16];

                Aes des = Aes.Create();
                des.Mode = CipherMode.CBC;
                des.Key = key;
                des.IV = iv;
                MemoryStream memoryStream = new MemoryStream();
                ICryptoTransform iCryptoTransform = des.CreateEncryptor();
                CryptoStream cryptoStream = new CryptoStream(memoryStream, iCryptoTransform, CryptoStreamMode.Write);
                byte[] PlainText = Encoding.ASCII.GetBytes(plainText);
                cryptoStream.Write(PlainText, 0, PlainText.Length);
                cryptoStream.FlushFinalBlock();
                byte[] CipherText = memoryStream.ToArray();
                memoryStream.Close();
                cryptoStream.Close();
                string EncryptedData = Convert.ToBase64String(CipherText, 0, CipherText.Length);

                return EncryptedData;
            }
        }

        public string DecryptString(string cipherText)
        {
            string EncriptionKey = "YOUR_ENCRYPTION_KEY";

            using (SHA256 mySHA256 = SHA256.Create())
            {
                byte[] key = mySHA256.ComputeHash(Encoding.ASCII.GetBytes(EncriptionKey));
                byte[] iv = new byte[16];

                Aes des = Aes.Create();
                des.Mode = CipherMode.CBC;
                des.Key = key;
                des.IV = iv;
                MemoryStream memoryStream = new MemoryStream();
                ICryptoTransform iCryptoTransform = des.CreateDecryptor();
                CryptoStream cryptoStream = new CryptoStream(memoryStream, iCryptoTransform, CryptoStreamMode.Write);
                string DecryptedData = string.Empty;

                try
                {
                    byte[] CipherBytes = Convert.FromBase64String(cipherText);
                    cryptoStream.Write(CipherBytes, 0, CipherBytes.Length);
                    cryptoStream.FlushFinalBlock();

                    byte[] PlainText = memoryStream.ToArray();
                    DecryptedData = Encoding.ASCII.GetString(PlainText, 0, PlainText.Length);


                }
                finally
                {
                    memoryStream.Close();
                    cryptoStream.Close();
                }
                return DecryptedData;
            }
        }



    }

    public class JSONLicense
    {
        public string LicenseKey { get; set; }
        public string SKU { get; set; }
        public string Domain { get; set; }
        public bool IsTrial { get; set; }
        public bool IsActive { get; set; }
        public string ExpiryDate { get; set; }
        public int allowed_user_count { get; set; }
    }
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
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
public class DCRMPluginLicenseIServiceClient : System.ServiceModel.ClientBase<DCRMPluginLicenseIService>, DCRMPluginLicenseIService
{

    public DCRMPluginLicenseIServiceClient()
    {
    }

    public DCRMPluginLicenseIServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
            base(binding, remoteAddress)
    {
    }

    public string AddPluginLicenseKey(string encryptedData, string templicensekey, string crmzoneid)
    {
        return base.Channel.AddPluginLicenseKey(encryptedData, templicensekey, crmzoneid);
    }

    public System.Threading.Tasks.Task<string> AddPluginLicenseKeyAsync(string encryptedData, string templicensekey, string crmzoneid)
    {
        return base.Channel.AddPluginLicenseKeyAsync(encryptedData, templicensekey, crmzoneid);
    }

    public string GetLicenseKey(string firstname, string lastname, string email, string domain, string sku, string licencetype, string crmzoneid)
    {
        return base.Channel.GetLicenseKey(firstname, lastname, email, domain, sku, licencetype, crmzoneid);
    }

    public System.Threading.Tasks.Task<string> GetLicenseKeyAsync(string firstname, string lastname, string email, string domain, string sku, string licencetype, string crmzoneid)
    {
        return base.Channel.GetLicenseKeyAsync(firstname, lastname, email, domain, sku, licencetype, crmzoneid);
    }
}
