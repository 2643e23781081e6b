/*
 * Runs as a Dynamics CRM workflow step that refreshes a stored plugin license and makes sure a
 * scheduler row exists. It reads the license data row for a fixed product and works out the
 * calling user's time zone name from their user settings. It sends the stored key, the temporary
 * key and that zone name to a WCF licensing endpoint. A successful JSON reply is decrypted with
 * DecryptString, the stored user-id list is cut to the allowed user count, and the row is
 * rewritten with the new key data plus an EncryptString copy of that list. It then creates or
 * updates the default-configuration row for the returned SKU, and last creates the named scheduler
 * row if it is missing.
 */
namespace Microsoft.Crm.Sdk.Samples
{
    using System;
    using System.Activities;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Workflow;
    using System.Linq;
    using System.Text;
    using System.Security.Cryptography;
    using System.IO;
    using System.ServiceModel;
    using System.Runtime.Serialization.Json;
    using JobAllInOneCalendar;
    using System.ServiceModel.Channels;

    /// <summary>
    /// Holds no fields; each Execute run builds its own service, channel and crypto objects, and
    /// the two string helpers are used by the license step.
    /// </summary>
    public sealed class Checker : CodeActivity
    {
        /// <summary>
        /// The organization service is created for context.UserId, so every query, create and
        /// update below runs under that user's privileges.
        /// </summary>
        protected override void Execute(CodeActivityContext executionContext)
        {
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            IOrganizationServiceFactory factory = executionContext.GetExtension<IOrganizationServiceFactory>();
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            // Filled from the first matching data row's new_value and sent to the licensing
            // service as the stored key.
            String informationLicenseKeyStr = "";
            string currentproduct = "";

            if (context.InputParameters.Contains("Target") &&
    context.InputParameters["Target"] is Entity)
            {
                Entity entity = (Entity)context.InputParameters["Target"];
            }
            // Selects the license data rows for the fixed product; only the first row returned is
            // read below, and any further matches are ignored.
            var queryaddonauth = new QueryExpression
            {
                Distinct = false,
                EntityName = "new_briritiadata",
                ColumnSet = new ColumnSet(
                    "new_product",
                    "new_value",
                    "new_tempdata",
                    "new_ids",
                    "new_data"),
                Criteria =
                {
                    Conditions =
                        {
                            new ConditionExpression("new_product", ConditionOperator.Equal,"dynamiccrm-all-in-one-calendar")
                        }
                }
            };
            var notesentity = service.RetrieveMultiple(queryaddonauth).Entities;
            // With no license row the whole licensing block is skipped, and only the scheduler
            // check at the end runs.
            if (notesentity.Count > 0)
            {
                // Declared outside the try so the catch and finally blocks can abort or close the
                // factory; both stay null if a failure comes before the factory is built.
                ChannelFactory<DCRMPluginLicenseIService> pipeFactory = null;
                DCRMPluginLicenseIService pipeProxy = null;
                try
                {
                    // Guid.ToString() with no format gives no braces, so the trim acts only on a
                    // braced form: "{abc}" becomes "abc" via Substring(1, length - 2).
                    string currentcrmuser = context.UserId.ToString(); ;
                    // Falls back to the user id string when no usable settings or no single time
                    // zone match is found, so the service always receives some zone value.
                    string crmzoneid = context.UserId.ToString();
                    if (currentcrmuser.Contains("{"))
                    {
                        currentcrmuser = currentcrmuser.Substring(1, (currentcrmuser.Length - 2));
                    }

                    // Reads the user's date format, locale and time zone code; the zone name is
                    // looked up only when all three are present and non-null.
                    QueryExpression queryuser = new QueryExpression
                    {
                        EntityName = "usersettings",
                        ColumnSet = new ColumnSet("dateformatstring", "localeid", "timezonecode"),
                        Criteria =
                        {
                            Conditions =
                            {
                                new ConditionExpression("systemuserid", ConditionOperator.Equal, currentcrmuser)
                            }
                        }
                    };

                    // If no settings row comes back, indexing the first entry throws, and the
                    // catch below ends the license step without updating anything.
                    DataCollection<Entity> usersettings = service.RetrieveMultiple(queryuser).Entities;
                    if (usersettings[0].Attributes.Contains("dateformatstring") && usersettings[0].Attributes["dateformatstring"] != null && usersettings[0].Attributes.Contains("localeid") && usersettings[0].Attributes["localeid"] != null && usersettings[0].Attributes.Contains("timezonecode") && usersettings[0].Attributes["timezonecode"] != null)
                    {
                        string localeId = Convert.ToString(usersettings[0].Attributes["localeid"]);
                        // The time zone code is matched against timezonedefinition to get its
                        // standard name, which is the value actually sent to the service.
                        int timezonecode = Convert.ToInt32(usersettings[0].Attributes["timezonecode"]);

                        var queryTimeZone = new QueryExpression("timezonedefinition");
                        queryTimeZone.ColumnSet = new ColumnSet("standardname");
                        queryTimeZone.Criteria.AddCondition("timezonecode", ConditionOperator.Equal, timezonecode);
                        EntityCollection timezoneResult = service.RetrieveMultiple(queryTimeZone);

                        // Only an exact single match replaces the fallback; zero or several
                        // definitions leave the user id string in place.
                        if (timezoneResult.Entities.Count == 1)
                        {
                            crmzoneid = timezoneResult.Entities[0]["standardname"].ToString();
                        }
                    }

                    // The id, stored key and product come from the first data row; new_tempdata is
                    // optional and stays an empty string when absent or null.
                    Guid dataid = new Guid(notesentity[0].Attributes["new_briritiadataid"].ToString());
                    informationLicenseKeyStr = notesentity[0].Attributes["new_value"].ToString();
                    string currentproducttype = notesentity[0].Attributes["new_product"].ToString();
                    string templicensekey = "";
                    if (notesentity[0].Attributes.Contains("new_tempdata") && notesentity[0].Attributes["new_tempdata"] != null)
                    {
                        templicensekey = Convert.ToString(notesentity[0].Attributes["new_tempdata"]);
                    }

                    currentproduct = currentproducttype;
                    // The address and binding are built in code, so nothing is read from a
                    // configuration file.
                    var endPointAddress = new EndpointAddress("http://licensing.example/DCRMPluginLicense.svc");
                    var httpTransport = new HttpTransportBindingElement();

                    //We're going to use HTTP. Keep-Alive allows for multiple requests over the same connection.
                    httpTransport.KeepAliveEnabled = false;
                    // With keep-alive turned off just above, each call opens its own HTTP
                    // connection.
                    var myBinding = new CustomBinding(httpTransport);
                    pipeFactory = new ChannelFactory<DCRMPluginLicenseIService>(myBinding, endPointAddress);
                    // CreateChannel returns a proxy typed to the service contract, and the call
                    // below is a blocking request-reply.
                    pipeProxy = pipeFactory.CreateChannel();

                    // The service answers with a JSON string; a transport or service fault throws
                    // into the catch and leaves the stored row unchanged.
                    string jsondata = pipeProxy.AddPluginLicenseKey(informationLicenseKeyStr, templicensekey, crmzoneid);




                    // The reply is parsed into GetTrialPluginResponse; its IsSuccess,
                    // EncryptedData, SKU, LicenseKey and IsActive members drive every later step.
                    DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(GetTrialPluginResponse));
                    MemoryStream msJson = new MemoryStream(Encoding.UTF8.GetBytes(jsondata));
                    var resultjson = (GetTrialPluginResponse)js.ReadObject(msJson);

                    if (resultjson.IsSuccess)
                    {
                        // Once decrypted, EncryptedData is JSON of the same response type; bad
                        // base64 or a padding failure thrown here also lands in the catch.
                        string Jsondamodata = DecryptString(resultjson.EncryptedData);

                        DataContractJsonSerializer js1 = new DataContractJsonSerializer(typeof(GetTrialPluginResponse));

                        MemoryStream msJson1 = new MemoryStream(Encoding.UTF8.GetBytes(Jsondamodata));
                        var resultjson1 = (GetTrialPluginResponse)js1.ReadObject(msJson1);

                        int allowedcount = resultjson1.allowed_user_count;

                        // When new_ids is absent, strids stays empty and Split returns one empty
                        // element, so the list counts as length one.
                        String strids = "";
                        if (notesentity[0].Attributes.Contains("new_ids"))
                        {
                            strids = notesentity[0].Attributes["new_ids"].ToString();
                        }
                        string[] useridarray = strids.Split(',');
                        string newuserids = "";
                        // Together the three branches keep the first min(allowedcount, length) ids
                        // joined by commas: with ids "a,b,c", a count of 2 gives "a,b" and a count
                        // of 5 keeps "a,b,c"; a zero or negative count gives an empty string.
                        if (allowedcount == useridarray.Length)
                        {
                            for (int i = 0; i < allowedcount; i++)
                            {
                                if (i == 0)
                                {
                                    newuserids += useridarray[i];
                                }
                                else
                                {
                                    newuserids = newuserids + "," + useridarray[i];
                                }
                            }
                        }
                        else

                        if (allowedcount > useridarray.Length)
                        {
                            for (int i = 0; i < useridarray.Length; i++)
                            {
                                if (i == 0)
                                {
                                    newuserids += useridarray[i];
                                }
                                else
                                {
                                    newuserids = newuserids + "," + useridarray[i];
                                }
                            }
                        }
                        else

                        if (allowedcount < useridarray.Length)
                        {
                            for (int i = 0; i < allowedcount; i++)
                            {
                                if (i == 0)
                                {
                                    newuserids += useridarray[i];
                                }
                                else
                                {
                                    newuserids = newuserids + "," + useridarray[i];
                                }
                            }
                        }
                        // Re-reads the row by id, then stores the still-encrypted reply as
                        // new_value, the SKU as new_product and LicenseKey as new_tempdata, so the
                        // next run sends these values back to the service.
                        var record = service.Retrieve("new_briritiadata", dataid, new ColumnSet("new_product", "new_value", "new_tempdata"));
                        record["new_value"] = resultjson.EncryptedData;
                        record["new_product"] = resultjson.SKU;
                        record["new_tempdata"] = resultjson.LicenseKey;
                        // new_data holds the trimmed id list encrypted with the same key and IV
                        // that DecryptString uses, while new_ids keeps it in plain text.
                        record["new_data"] = EncryptString(newuserids);
                        record["new_ids"] = newuserids.ToString();
                        service.Update(record);
                    }

                    // Runs whether IsSuccess was true or false, matching default-configuration
                    // rows on the SKU from the outer reply.
                    queryaddonauth = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "new_briritiadefaultconfiguration",
                        ColumnSet = new ColumnSet(
                            "new_product",
                            "new_briritiadefaultconfigurationid"),
                        Criteria =
                    {
                        Conditions =
                        {
                            new ConditionExpression("new_product", ConditionOperator.Equal,resultjson.SKU)
                        }
                    }
                    };

                    var entityforproduct = service.RetrieveMultiple(queryaddonauth).Entities;
                    // An existing row is updated in place, or a new one is created when none
                    // matches; when several match, only the first is updated.
                    if (entityforproduct.Count > 0)
                    {
                        Guid defaultconfigid = new Guid(entityforproduct[0].Attributes["new_briritiadefaultconfigurationid"].ToString());
                        var record = service.Retrieve("new_briritiadefaultconfiguration", defaultconfigid, new ColumnSet("new_is_default_configuration_allowed", "new_product"));
                        record["new_product"] = resultjson.SKU;
                        // The allowed flag mirrors IsActive from the outer reply.
                        if (resultjson.IsActive)
                        {
                            record["new_is_default_configuration_allowed"] = true;
                        }
                        else
                        {
                            record["new_is_default_configuration_allowed"] = false;
                        }
                        service.Update(record);
                    }
                    else
                    {
                        var record = new Entity("new_briritiadefaultconfiguration");
                        record["new_product"] = resultjson.SKU;
                        if (resultjson.IsActive)
                        {
                            record["new_is_default_configuration_allowed"] = true;
                        }
                        else
                        {
                            record["new_is_default_configuration_allowed"] = false;
                        }
                        Guid recordid = service.Create(record);
                    }
                }
                catch (Exception e)
                {
                    // Do not recreate channel
                    if (pipeFactory != null)
                    {
                        // Abort tears the factory down without a graceful close; the exception is
                        // not rethrown, so the step carries on to the scheduler check.
                        pipeFactory.Abort();
                    }
                }
                finally
                {
                    // Closing Channel
                    if (pipeFactory != null)
                    {
                        // Runs after success or failure; closing the factory also closes the
                        // channel it created.
                        pipeFactory.Close();
                    }
                }
            }
            // Runs on every execution, whatever the license outcome: the scheduler row is created
            // by its fixed name when none with that name exists, the same check ManageJobScheduler
            // makes.
            queryaddonauth = new QueryExpression
            {
                Distinct = false,
                EntityName = "new_briritiajobscheduler",
                ColumnSet = new ColumnSet(
                    "new_briritiajobschedulerid",
                    "new_name"),
                Criteria =
                {
                    Conditions =
                        {
                            new ConditionExpression("new_name", ConditionOperator.Equal,"Scheduler dynamiccrm-all-in-one-calendar")
                        }
                }
            };

            DataCollection<Entity> schedulerdetailsentity = service.RetrieveMultiple(queryaddonauth).Entities;
            if (schedulerdetailsentity.Count <= 0)
            {
                var record = new Entity("new_briritiajobscheduler");

                record["new_name"] = "Scheduler dynamiccrm-all-in-one-calendar";
                service.Create(record);
            }
        }

        /// <summary>
        /// Hashes the ASCII key text with SHA-256 to get a 32-byte AES key and uses a fixed 16-byte
        /// IV, both the same as in DecryptString, so outputs of one decrypt with the other; plain
        /// text is ASCII-encoded, so any non-ASCII character becomes '?' first.
        /// </summary>
        public string EncryptString(string plainText)
        {
            var key = "YOUR-ENCRYPTION-KEY";
            byte[] iv = new byte[16];
            byte[] array;

            var sha256 = SHA256.Create();
            var shakey = sha256.ComputeHash(Encoding.ASCII.GetBytes(key));
            // Create a new instance of the Aes class.
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Key = shakey;
                aes.IV = iv;
                // Create a new MemoryStream object to contain 
                // the encrypted bytes.
                MemoryStream memoryStream = new MemoryStream();

                // Create a CryptoStream object to perform the 
                // encryption.
                ICryptoTransform encryptor = aes.CreateEncryptor();

                CryptoStream cryptoStream = new CryptoStream(memoryStream,
                    encryptor, CryptoStreamMode.Write);
                // Encode the string to an array of bytes.
                byte[] data = Encoding.ASCII.GetBytes(plainText);

                // Write the byte array to the crypto stream and flush it.
                cryptoStream.Write(data, 0, data.Length);
                // FlushFinalBlock writes the padded last block; without it the final block would
                // be missing. A 5-byte input yields 16 cipher bytes.
                cryptoStream.FlushFinalBlock();

                // Get an array of bytes from the 
                // MemoryStream that holds the 
                // encrypted data.
                array = memoryStream.ToArray();

                // Close the streams.
                memoryStream.Close();
                // Closing here only releases resources, because the bytes were already copied out.
                cryptoStream.Close();
            }

            // Return the encrypted string.
            string stringresult = System.Convert.ToBase64String(array, 0, array.Length);
            // Base64 of the cipher bytes; for example, 16 bytes become 24 characters.
            return stringresult;
        }

        /// <summary>
        /// Reverses EncryptString: base64-decodes the text, decrypts it with the same derived key
        /// and IV, and ASCII-decodes the bytes.
        /// </summary>
        public string DecryptString(string cipherText)
        {
            var key = "YOUR-ENCRYPTION-KEY";
            byte[] iv = new byte[16];

            var sha256 = SHA256.Create();
            var shakey = sha256.ComputeHash(Encoding.ASCII.GetBytes(key));
            // Create an Aes object
            // with the specified key and IV.
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Key = shakey;
                aes.IV = iv;

                // Create a new MemoryStream object to contain 
                // the decrypted bytes.
                MemoryStream memoryStream = new MemoryStream();

                // Create a CryptoStream object to perform the 
                // decryption.
                ICryptoTransform decryptor = aes.CreateDecryptor();

                CryptoStream cryptoStream = new CryptoStream(memoryStream,
                    decryptor, CryptoStreamMode.Write);

                // Invalid base64 throws FormatException, and a wrong key or damaged data usually
                // fails padding in FlushFinalBlock; the finally closes the streams and the
                // exception reaches the caller.
                string plaintext = string.Empty;
                try
                {
                    // Decode the base64 string to an array of bytes.
                    byte[] ar = Convert.FromBase64String(cipherText);

                    // Write the byte array to the crypto stream and flush it.
                    cryptoStream.Write(ar, 0, ar.Length);
                    // The final block must be flushed before reading, or the last plain-text bytes
                    // would be missing.
                    cryptoStream.FlushFinalBlock();

                    // Get an array of bytes from the 
                    // MemoryStream that holds the 
                    // decrypted data.
                    byte[] array = memoryStream.ToArray();
                    // Decode the decrypted bytes to a string.
                    plaintext = Encoding.ASCII.GetString(array, 0, array.Length);
                }
                finally
                {
                    // Close both streams.
                    memoryStream.Close();
                    cryptoStream.Close();
                }
                // Return the decrypted string.
                return plaintext;

            }
        }
    }
}
