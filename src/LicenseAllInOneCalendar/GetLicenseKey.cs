/*
 * Asks a remote license service for a trial license key when a Dynamics message targets a
 * user-data record, stores the reply in CRM and reports back through a comma-joined output string.
 * Execute first reads the target record's name, email, domain and section. It then looks up the
 * calling user's settings to turn their time-zone code into a zone standard name, and calls the
 * service over a plain HTTP binding built in code. The JSON reply is parsed into
 * GetTrialPluginResponse. On success the reply updates the first data record for the section, or
 * creates one plus a linked call record, and the expiry date is reformatted with the user's date
 * format. EncryptString, which Execute uses to store the user id, and DecryptString share one
 * AES-CBC key and IV setup.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace LicenseAllInOneCalendar
{
    /// <summary>
    /// The class keeps no fields, so each Execute call works only on its own locals and the
    /// services taken from the provider.
    /// </summary>
    public class GetLicenseKey : IPlugin
    {
        /// <summary>
        /// Results go out only through the UserResponse output parameter, never a return value. If
        /// Target is missing or is not an EntityReference, or no record matches its id,
        /// UserResponse is left unset.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference)
            {
                EntityReference entity = (EntityReference)context.InputParameters["Target"];
                // Declared outside the try so both catch blocks can echo it in the failure
                // response; it is still empty if the failure comes before the record is read.
                string section = "";
                try
                {
                    IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // Queries and writes run as the user who triggered the message, so they carry
                    // that user's privileges.
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
                    Guid ApptRegistrationId = entity.Id;
                    string firstname = "";
                    string lastname = "";
                    string email = "";
                    string domain = "";
                    // Filters on the record's own primary key, so at most one entity comes back.
                    QueryExpression query = new QueryExpression()
                    {
                        Distinct = false,
                        EntityName = "new_briritiauserdata",
                        ColumnSet = new ColumnSet("new_firstname", "new_lastname", "new_email", "new_domain", "new_section"),
                        Criteria = { Conditions = { new ConditionExpression("new_briritiauserdataid", ConditionOperator.Equal, ApptRegistrationId), } }
                    };

                    EntityCollection SchedulerList = service.RetrieveMultiple(query);

                    if (SchedulerList.Entities.Count > 0)
                    {
                        // Declared outside the inner try so the catch can abort the channel and
                        // the finally can close it.
                        ChannelFactory<DCRMPluginLicenseIService> Channel = null;
     
                        DCRMPluginLicenseIService client = null;
                        try
                        {
                            // Each column is copied only when the result contains it, so absent
                            // values leave the matching variable as an empty string.
                            if (SchedulerList.Entities[0].Attributes.Contains("new_firstname"))
                            {
                                firstname = SchedulerList.Entities[0].Attributes["new_firstname"].ToString();
                            }
                            if (SchedulerList.Entities[0].Attributes.Contains("new_lastname"))
                            {
                                lastname = SchedulerList.Entities[0].Attributes["new_lastname"].ToString();
                            }
                            if (SchedulerList.Entities[0].Attributes.Contains("new_email"))
                            {
                                email = SchedulerList.Entities[0].Attributes["new_email"].ToString();
                            }
                            if (SchedulerList.Entities[0].Attributes.Contains("new_domain"))
                            {
                                domain = SchedulerList.Entities[0].Attributes["new_domain"].ToString();
                            }
                            if (SchedulerList.Entities[0].Attributes.Contains("new_section"))
                            {
                                section = SchedulerList.Entities[0].Attributes["new_section"].ToString();
                            }

                            // CRMzoneid starts as the user id and is replaced by the time-zone
                            // standard name only when the lookup below succeeds; otherwise the
                            // service receives the user id in that slot.
                            string _id = context.UserId.ToString();
                            string CRMzoneid = context.UserId.ToString();
                            // Drops the first and last characters when braces appear, so "{abc}"
                            // becomes "abc".
                            if (_id.Contains("{"))
                            {
                                _id = _id.Substring(1, _id.Length - 2);
                            }

                            // Entities[0] of this result is read without a count check, so a user
                            // with no settings row throws and lands in the inner catch.
                            query = new QueryExpression();
                            query.EntityName = "usersettings";
                            query.ColumnSet = new ColumnSet("dateformatstring", "localeid", "timezonecode");
                            query.Criteria.Conditions.Add(new ConditionExpression("systemuserid", ConditionOperator.Equal, _id));
                            EntityCollection _userSettingEntityC = service.RetrieveMultiple(query);
                            // All three settings must be present and non-null before the zone
                            // lookup runs, even though only timezonecode feeds the query.
                            // dateformatstring is checked again later for the expiry date.
                            if (_userSettingEntityC.Entities[0].Attributes.Contains("dateformatstring") && _userSettingEntityC.Entities[0].Attributes["dateformatstring"] != null
                                && _userSettingEntityC.Entities[0].Attributes.Contains("localeid") && _userSettingEntityC.Entities[0].Attributes["localeid"] != null
                                && _userSettingEntityC.Entities[0].Attributes.Contains("timezonecode") && _userSettingEntityC.Entities[0].Attributes["timezonecode"] != null)
                            {
                                string locCode = Convert.ToString(_userSettingEntityC.Entities[0].Attributes["localeid"]);
                                Int32 timeZoneId = Convert.ToInt32(_userSettingEntityC.Entities[0].Attributes["timezonecode"]);
                                QueryExpression _query = new QueryExpression("timezonedefinition");
                                _query.ColumnSet = new ColumnSet("standardname");
                                _query.Criteria.AddCondition("timezonecode", ConditionOperator.Equal, timeZoneId);
                                EntityCollection _result = service.RetrieveMultiple(_query);
                                // The name is taken only when exactly one definition matches; zero
                                // or several matches keep the user id.
                                if (_result.Entities.Count == 1)
                                {
                                   
                                   CRMzoneid =  _result.Entities[0]["standardname"].ToString();
                                }
                            }

                            // create end point address
                            EndpointAddress _endpoint = new EndpointAddress("http://license.example/DCRMPluginLicense.svc");

                            // create transport element
                            HttpTransportBindingElement _transport = new HttpTransportBindingElement();
                            // With keep-alive off, the HTTP connection is not held open after the
                            // single request this plugin makes.
                            _transport.KeepAliveEnabled = false;

                            // The binding and endpoint are built in code, so no client
                            // configuration section is read.
                            CustomBinding _binding = new CustomBinding(_transport);
                            Channel = new ChannelFactory<DCRMPluginLicenseIService>(_binding, _endpoint);

                            // The proxy call below is synchronous and blocks the plugin until the
                            // service replies or the call fails.
                            client = Channel.CreateChannel();
                            // The license type is always "trial", and the record's section is sent
                            // as the sku argument.
                            string result = client.GetLicenseKey(firstname, lastname, email, domain, section, "trial",CRMzoneid);

                            // The service replies with a JSON string, which is decoded from UTF-8
                            // bytes and mapped onto GetTrialPluginResponse by property name.
                            // Malformed JSON throws into the inner catch.
                            var serial = new DataContractJsonSerializer(typeof(GetTrialPluginResponse));
                            var _jsonstream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(result));
                            var resultObj = (GetTrialPluginResponse)serial.ReadObject(_jsonstream);
                            // Stays empty unless the reply succeeds and carries an expiry date,
                            // leaving the expiry field of UserResponse blank.
                            string strDate = "";
                            if (resultObj.IsSuccess)
                            {
                                query = new QueryExpression();
                                query.EntityName = "new_briritiadata";
                                query.ColumnSet = new ColumnSet("new_product", "new_value");
                                // Looks for data records whose product equals the requested
                                // section; only the first match is updated.
                                query.Criteria.Conditions.Add(new ConditionExpression("new_product", ConditionOperator.Equal, section));
                                EntityCollection DataEntityC = service.RetrieveMultiple(query);
                                if (DataEntityC.Entities.Count > 0)
                                {
                                    // The record is re-fetched by the primary key from the query
                                    // result. Update sends every attribute set on the entity,
                                    // including new_data and new_ids, which were not in the
                                    // retrieved columns.
                                    Guid _dataid = new Guid(DataEntityC.Entities[0].Attributes["new_briritiadataid"].ToString());
                                    Entity contact = service.Retrieve("new_briritiadata", _dataid, new ColumnSet("new_product", "new_value", "new_tempdata"));
                                    contact["new_value"] = resultObj.EncryptedData;
                                    contact["new_product"] = resultObj.SKU;
                                    contact["new_tempdata"] = resultObj.LicenseKey;
                                    // new_data holds the user id encrypted by EncryptString, and
                                    // new_ids holds it in plain form.
                                    contact["new_data"] = EncryptString(_id);
                                    contact["new_ids"] = _id;
                                    service.Update(contact);
                                }
                                else
                                {
                                    // With no existing record, the same fields go on a new record.
                                    // Its new id, with any braces removed, is then stored on a new
                                    // new_briritiadatacall record.
                                    Entity data = new Entity("new_briritiadata");
                                    data["new_value"] = resultObj.EncryptedData;
                                    data["new_product"] = resultObj.SKU;
                                    data["new_tempdata"] = resultObj.LicenseKey;
                                    data["new_data"] = EncryptString(_id);
                                    data["new_ids"] = _id;
                                    Guid id = service.Create(data);
                                    String datatableid = id.ToString();
                                    datatableid = datatableid.Replace("{", "");
                                    datatableid = datatableid.Replace("}", "");
                                    Entity _datacall = new Entity("new_briritiadatacall");
                                    _datacall["new_datatableid"] = datatableid;
                                    service.Create(_datacall);
                                }


                                // Both null and empty expiry values are skipped; otherwise the raw
                                // service value is kept unless the reformatting below succeeds.
                                if (resultObj.ExpiryDate != null && resultObj.ExpiryDate != "")
                                {
                                    strDate = resultObj.ExpiryDate;
                                    if (_userSettingEntityC.Entities.Count() > 0)
                                    {
                                        if (_userSettingEntityC.Entities[0].Attributes.Contains("dateformatstring") && _userSettingEntityC.Entities[0].Attributes["dateformatstring"] != null)
                                        {
                                            // Takes the part before the first space and splits it
                                            // on dashes. The first number is passed to DateTime as
                                            // the year argument, the second as the month and the
                                            // third as the day. The result is formatted with the
                                            // user's format string, and a non-numeric or
                                            // out-of-range part throws into the inner catch.
                                            string[] _out = resultObj.ExpiryDate.Split(' ');
                                            string[] _date = _out[0].Split('-');
                                            string dateformatstring = Convert.ToString(_userSettingEntityC.Entities[0].Attributes["dateformatstring"]);
                                            int date = Convert.ToInt32(_date[0]);
                                            int month = Convert.ToInt32(_date[1]);
                                            int year = Convert.ToInt32(_date[2]);
                                            DateTime newdate = new DateTime(date, month, year);
                                            strDate = newdate.ToString(dateformatstring);
                                        }
                                    }
                                }
                            }

                            // Also runs when IsSuccess is false, so the service's status and
                            // message still reach the caller. Fields are success, active, trial,
                            // license key, expiry, status, message, SKU and allowed user count, in
                            // that order. A comma inside any text value shifts the later positions
                            // for a reader that splits on commas.
                            context.OutputParameters["UserResponse"] = resultObj.IsSuccess.ToString()
                                + "," + resultObj.IsActive.ToString() + "," + resultObj.IsTrial.ToString() + "," + resultObj.LicenseKey + "," + strDate
                                + "," + resultObj.LicenseStatus + "," + resultObj.Message + "," + resultObj.SKU + "," + resultObj.allowed_user_count;
                        }
                        catch(Exception EX)
                        {
                            // Abort tears the channel down at once instead of attempting a
                            // graceful close after a failed call.
                            if (Channel != null)
                            {
                                Channel.Abort();
                            }
                            // Keeps the nine-field layout: False, five empty fields, the error
                            // message in the message slot, the section in the SKU slot, and 0 as
                            // the user count.
                            context.OutputParameters["UserResponse"] = false.ToString()
                                + ",,,,,," + EX.Message+","+ section + ",0";
                        }
                        finally
                        {
                            // Runs after both success and failure; on the failure path it follows
                            // the Abort above.
                            if (Channel != null)
                            {
                                Channel.Close();
                            }
                        }
                    }
                }
                catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                {
                    // Catches organization-service faults raised before the inner try, such as the
                    // target record query failing, and reports them in the same failure layout.
                    // Other exception types from that stage are not caught here.
                    context.OutputParameters["UserResponse"] = false.ToString()
                                + ",,,,,," + ex.Message + "," + section + ",0";
                }
            }
        }
        /// <summary>
        /// Encrypts the text's ASCII bytes with AES in CBC mode and returns Base64. The key is the
        /// SHA-256 hash of a fixed string, which gives the 32 bytes AES-256 needs, and the 16-byte
        /// IV is fixed, so equal inputs give equal outputs. Characters outside ASCII become '?'.
        /// With the default PKCS7 padding, a 36-character id becomes 48 bytes, which is 64 Base64
        /// characters.
        /// </summary>
        public string EncryptString(string plainText)
        {
            string key = "ENCRYPTION_KEY_PLACEHOLDER";
            SHA256 sha256 = SHA256.Create();
            byte[] pbkey = sha256.ComputeHash(System.Text.Encoding.ASCII.GetBytes(key));
            byte[] iv = new byte[16];

            using (Aes AESalg = Aes.Create())
            {
                AESalg.Mode = CipherMode.CBC;
                AESalg.Key = pbkey;
                AESalg.IV = iv;
                MemoryStream msEncrypt = new MemoryStream();
                ICryptoTransform encryptor = AESalg.CreateEncryptor();
                CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);
                byte[] fromEncrypt = Encoding.ASCII.GetBytes(plainText);
                csEncrypt.Write(fromEncrypt, 0, fromEncrypt.Length);
                // FlushFinalBlock writes the padded last block; reading msEncrypt before it would
                // lose that block.
                csEncrypt.FlushFinalBlock();
                byte[] encrypted = msEncrypt.ToArray();
                msEncrypt.Close();
                csEncrypt.Close();
                string _encryptedstr = Convert.ToBase64String(encrypted, 0, encrypted.Length);
                return _encryptedstr;
            }
        }

        /// <summary>
        /// Reverses EncryptString with the same derived key and IV: it decodes the Base64,
        /// decrypts, and reads the bytes back as ASCII. Invalid Base64, or cipher text that fails
        /// padding, throws, and the finally still closes both streams.
        /// </summary>
        public string DecryptString(string cipherText)
        {
            string key = "ENCRYPTION_KEY_PLACEHOLDER";
            SHA256 sha256 = SHA256.Create();
            byte[] pbkey = sha256.ComputeHash(System.Text.Encoding.ASCII.GetBytes(key));
            byte[] iv = new byte[16];

            using (Aes AESalg = Aes.Create())
            {
                AESalg.Mode = CipherMode.CBC;
                AESalg.Key = pbkey;
                AESalg.IV = iv;
                MemoryStream msEncrypt = new MemoryStream();
                // Despite the variable names, this is a decryptor, so bytes written through
                // csEncrypt arrive in msEncrypt as plaintext.
                ICryptoTransform encryptor = AESalg.CreateDecryptor();
                CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);

                string _Decryptedstr = string.Empty;
                try
                {
                    byte[] fromEncrypt = Convert.FromBase64String(cipherText);
                    csEncrypt.Write(fromEncrypt, 0, fromEncrypt.Length);
                    csEncrypt.FlushFinalBlock();
                    byte[] Decrypted = msEncrypt.ToArray();
                    _Decryptedstr = Encoding.ASCII.GetString(Decrypted, 0, Decrypted.Length);
                }
                finally
                {
                    msEncrypt.Close();
                    csEncrypt.Close();
                }

                return _Decryptedstr;


            }
        }
    }
}
