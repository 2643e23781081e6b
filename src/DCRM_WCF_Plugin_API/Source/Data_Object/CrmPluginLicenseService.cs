/*
 * Trims the set of user ids assigned to a license so it never exceeds the license's allowed user
 * count. SetAllUsers runs as a plugin: from the target record it follows new_datatableid to a
 * new_briritiadata record, decrypts that record's new_value into a JSONLicense, and keeps only the
 * first allowed_user_count ids from the comma-separated new_ids. It then writes the kept ids back
 * twice, as plain text in new_ids and AES-encrypted in new_data. EncryptString and DecryptString
 * derive the same key and IV, so each reverses the other. The result is reported to the caller
 * through OutputParameters.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.IO;  

namespace Microsoft.Crm.Sdk.Samples
{
    /// <summary>
    /// Holds no fields, so one cached instance can serve concurrent calls; all per-call state lives
    /// in locals and the context.
    /// </summary>
    public class SetAllUsers : IPlugin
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

            // Nothing assigns this again, so the fault response below always carries an empty
            // string in that position.
            string unsecureConfiguration = "";
            //Extract the tracing service for use in debugging sandboxed plug-ins.
            ITracingService tracingService =
                    (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Obtain the execution context service from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));

            // The InputParameters collection contains all the data passed in the message request.
            if (context.InputParameters.Contains("Target") &&
                context.InputParameters["Target"] is EntityReference) 
            {
                // Only an EntityReference target is handled; any other target leaves the outputs
                // untouched.
                EntityReference target = (EntityReference)context.InputParameters["Target"];

                try
                {
                    // Obtain the organization service reference which you will need for
                    // web service calls.
                    IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                        serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // Calls run with the permissions of the user who triggered the plugin.
                    IOrganizationService service = factory.CreateOrganizationService(context.UserId);

                    ////Parent Record

                    Guid BririTiaUserGuid = target.Id;

                    string licensekeydata = "";

                    // First lookup: the call record whose id is the target's id, read only for its
                    // new_datatableid link.
                    QueryExpression UserData = new QueryExpression();
                    UserData.Distinct = false;
                    UserData.EntityName = "new_briritiadatacall";
                    UserData.ColumnSet = new ColumnSet(new string[] { "new_datatableid" });
                    UserData.Criteria.Conditions.Add(new ConditionExpression("new_briritiadatacallid", ConditionOperator.Equal, BririTiaUserGuid));

                    DataCollection<Entity> UserDataResult = service.RetrieveMultiple(UserData).Entities;

                    // If either lookup finds no record, the plugin returns without setting any
                    // output parameter.
                    if (UserDataResult.Count > 0)
                    {

                        //Child Record

                        Guid datarecord = new Guid(UserDataResult[0].Attributes["new_datatableid"].ToString());
                        // Second lookup: the data record that holds the encrypted license in
                        // new_value and the assigned ids in new_ids.
                        UserData = new QueryExpression();
                        UserData.Distinct = false;
                        UserData.EntityName = "new_briritiadata";
                        UserData.ColumnSet = new ColumnSet(new string[] { "new_product", "new_ids", "new_briritiadataid", "new_value" });
                        UserData.Criteria.Conditions.Add(new ConditionExpression("new_briritiadataid", ConditionOperator.Equal, datarecord));

                        DataCollection<Entity> results = service.RetrieveMultiple(UserData).Entities;



                        if (results.Count > 0)
                        {
                            //update logic
                            try
                            {

                                // Without new_value the empty string goes to decryption, and any
                                // resulting exception lands in the inner catch.
                                if (results[0].Attributes.Contains("new_value"))
                                {
                                    licensekeydata = results[0].Attributes["new_value"].ToString();
                                }

                                // Decrypts with the same key and IV that EncryptString uses; the
                                // result is expected to be license JSON.
                                string strDecryptedString = DecryptString(licensekeydata);


                                // Bytes are taken as UTF-8 here, while DecryptString decoded them
                                // as ASCII; the two agree only while the text is plain ASCII.
                                DataContractJsonSerializer licensedata = new DataContractJsonSerializer(typeof(JSONLicense));
                                MemoryStream stream1 = new MemoryStream(Encoding.UTF8.GetBytes(strDecryptedString));
                                JSONLicense licensekeydataobjects = (JSONLicense)licensedata.ReadObject(stream1);




                                int licenseusercount = licensekeydataobjects.allowed_user_count;


                                string assignedusers = "";

                                if (results[0].Attributes.Contains("new_ids"))
                                {
                                    assignedusers = results[0].Attributes["new_ids"].ToString();
                                }


                                // An empty new_ids splits into one empty element, so the list
                                // counts as length 1 and the rewrite yields an empty string.
                                string[] totalassigneduserids = assignedusers.Split(',');
                                string assignuserlist = "";


                                // All three branches build the same result: the first min(allowed,
                                // assigned) ids joined by commas. For example, allowed 2 with
                                // "a,b,c" gives "a,b"; allowed 5 with "a,b" gives "a,b"; allowed 0
                                // gives "".
                                if (licenseusercount == totalassigneduserids.Length)
                                {
                                    for (int i = 0; i < licenseusercount; i++)
                                    {
                                        if (i != 0)
                                        {
                                            assignuserlist = assignuserlist + "," + totalassigneduserids[i];
                                        }
                                        else
                                        {
                                            assignuserlist = assignuserlist + totalassigneduserids[i];
                                        }

                                    }
                                }
                                else if (licenseusercount > totalassigneduserids.Length)
                                {
                                    for (int i = 0; i < totalassigneduserids.Length; i++)
                                    {
                                        if (i != 0)
                                        {
                                            assignuserlist = assignuserlist + "," + totalassigneduserids[i];
                                        }
                                        else
                                        {
                                            assignuserlist = assignuserlist + totalassigneduserids[i];
                                        }

                                    }

                                }
                                else if (licenseusercount < totalassigneduserids.Length)
                                {
                                    for (int i = 0; i < licenseusercount; i++)
                                    {
                                        if (i != 0)
                                        {
                                            assignuserlist = assignuserlist + "," + totalassigneduserids[i];
                                        }
                                        else
                                        {
                                            assignuserlist = assignuserlist + totalassigneduserids[i];
                                        }

                                    }
                                    //license is below
                                }

                                // Re-reads the data record by its own id so that only new_data and
                                // new_ids are sent in the update.
                                Guid datatableguid = new Guid(results[0].Attributes["new_briritiadataid"].ToString());
                                Entity ent1 = service.Retrieve("new_briritiadata", datatableguid, new ColumnSet(new string[] { "new_data", "new_ids" }));
                                // new_data stores the encrypted form of the same list written in
                                // plain text to new_ids, so both fields stay in step.
                                ent1["new_data"] = EncryptString(assignuserlist);
                                ent1["new_ids"] = assignuserlist.ToString();
                                service.Update(ent1);


                                // Reached only once the update succeeds.
                                context.OutputParameters["Response"] = "Done";

                            }
                            catch (Exception ex)
                            {
                                // This catch takes every exception from parsing through the
                                // update, including service faults, and reports only "Error"; the
                                // details go to the trace log.
                                tracingService.Trace("{0}", ex.ToString());
                                context.OutputParameters["Response"] = "Error";
                                
                            }
                        }

                    }

                }
                
                catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                {
                    // Reached only for service faults raised before the inner try, such as from
                    // the two lookups; it writes a comma-separated string to LoadResponse rather
                    // than to Response.
                    context.OutputParameters["LoadResponse"] = (false.ToString() + ",,,,,," + ex.Message +"," + unsecureConfiguration + ",101");
                }

              
            }

        }
        /// <summary>
        /// Produces Base64 text that DecryptString reverses: the key is the SHA-256 hash of a fixed
        /// string, giving 32 bytes and thus AES-256 in CBC mode.
        /// </summary>
        public string EncryptString(string plainText)
        {
            string publicEncryKey = "ENCRYPTION_KEY_PLACEHOLDER";
            SHA256 sha256 = System.Security.Cryptography.SHA256.Create();
            byte[] hash = sha256.ComputeHash(Encoding.ASCII.GetBytes(publicEncryKey));
            // Both methods build this IV the same way; a ciphertext decrypts only with the IV used
            // to create it.
            byte[] IV = new byte[16];

            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Key = hash;
            aes.IV = IV;

            var memoryStream = new MemoryStream();
            var encryptor = aes.CreateEncryptor();
            CryptoStream cs = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            // Characters outside ASCII become '?' under ASCII encoding and are lost before
            // encryption.
            byte[] plainBytes = Encoding.ASCII.GetBytes(plainText);
            cs.Write(plainBytes, 0, plainBytes.Length);
            // Writes the padded final block; the ciphertext is a whole number of 16-byte blocks,
            // so "a,b,c" (5 bytes) becomes 16 bytes and 24 Base64 characters.
            cs.FlushFinalBlock();

            byte[] cipherBytes = memoryStream.ToArray();

            memoryStream.Close();
            cs.Close();

            string encryptedData = Convert.ToBase64String(cipherBytes, 0, cipherBytes.Length);

            return encryptedData;
        }


        /// <summary>
        /// Reverses EncryptString and returns the empty string only if the decrypted bytes are
        /// empty; bad Base64, a wrong key or bad padding throw to the caller after the streams
        /// close.
        /// </summary>
        public string DecryptString(string cipherText)
        {
            string publicEncryKey = "ENCRYPTION_KEY_PLACEHOLDER";
            SHA256 sha256 = System.Security.Cryptography.SHA256.Create();
            byte[] hash = sha256.ComputeHash(Encoding.ASCII.GetBytes(publicEncryKey));
            byte[] IV = new byte[16];

            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Key = hash;
            aes.IV = IV;

            var memoryStream = new MemoryStream();
            var decryptor = aes.CreateDecryptor();
            // Decrypts in write mode: ciphertext written into the CryptoStream arrives as
            // plaintext in memoryStream.
            CryptoStream cs = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write);

            string plainText = string.Empty;

            try
            {
                byte[] cipherBytes = Convert.FromBase64String(cipherText);

                cs.Write(cipherBytes, 0, cipherBytes.Length);
                // Checks and strips the padding; no plaintext is complete until this step runs.
                cs.FlushFinalBlock();
                byte[] plainBytes = memoryStream.ToArray();
                plainText = Encoding.ASCII.GetString(plainBytes, 0, plainBytes.Length);
            }
            finally
            {
                // Runs whether decryption succeeds or throws, so both streams are closed on every
                // path.
                memoryStream.Close();
                cs.Close();
            }

            return plainText;
        }
    }

}
