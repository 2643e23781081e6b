/*
 * Plug-in that reports licence status without calling any external service. It follows the target
 * record's new_datatableid value to a new_briritiadata record, decrypts that record's new_value
 * with AES, parses the plaintext as a JSONLicense, and decides active, trial or expired status
 * against today's date. The result goes to the LoadResponse output parameter in the same
 * nine-field comma-separated layout AddLicense uses for DataResponse, with the expiry formatted in
 * the user's date format when one is set. EncryptString is the inverse of DecryptString and uses
 * the same derived key.
 */
namespace Microsoft.Crm.Sdk.Samples
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.ServiceModel;
    using System.Runtime.Serialization.Json;
    using System.Text;

    // Represents the Plug-in.
    public class CheckLicenseOnLoad : IPlugin
    {
        // Called by the platform to execute the step in the context of the transaction.
        public void Execute(IServiceProvider serviceProvider)
        {
            // Never assigned in this class, so the eighth field of every error reply is empty.
            string MetaData = "";
            // Obtain the tracing service from the service provider.
            ITracingService tracingService =
                (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Obtain the execution context service from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));

            // The InputParameters collection contains all the data passed in the message request.
            if (context.InputParameters.Contains("Target") &&
                context.InputParameters["Target"] is EntityReference)
            {

                // Obtain the target entity from the input parameters.
                EntityReference currentRef = (EntityReference)context.InputParameters["Target"];

                // Only organization-service faults from the two lookups are caught here; other
                // exceptions, such as a new_datatableid value that is not a Guid, propagate out of
                // Execute.
                try
                {
                    // Obtain the organization service reference.
                    IOrganizationServiceFactory serviceFactory =
                        (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // Queries run with the calling user's privileges.
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
                    string GalvorioResponse = "";
                    Guid RECID = currentRef.Id;
                    // Finds the target record and reads the new_briritiadata record it points to;
                    // if either is missing, LoadResponse is not written.
                    QueryExpression query = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "new_briritiadatacall",
                        ColumnSet = new ColumnSet("new_datatableid"),
                        Criteria =
                        {
                            Conditions =
                            {
                                new ConditionExpression("new_briritiadatacallid", ConditionOperator.Equal, RECID ),
                            }
                        }
                    };
                    DataCollection<Entity> recApp = service.RetrieveMultiple(query).Entities;

                    if (recApp.Count > 0)
                    {
                        Guid ParentId = new Guid(recApp[0].Attributes["new_datatableid"].ToString());

                        // new_value holds the Base64 ciphertext that AddLicense stored from the
                        // service's EncryptedData.
                        query = new QueryExpression
                        {
                            Distinct = false,
                            EntityName = "new_briritiadata",
                            ColumnSet = new ColumnSet("new_product", "new_value"),
                            Criteria =
                            {
                                Conditions =
                                {
                                    new ConditionExpression("new_briritiadataid", ConditionOperator.Equal, ParentId ),
                                }
                            }
                        };
                        DataCollection<Entity> Header = service.RetrieveMultiple(query).Entities;

                        if (Header.Count > 0)
                        {
                            // Any failure from here on becomes an error LoadResponse, including a
                            // missing new_value, bad Base64, a decryption padding error, malformed
                            // JSON, or an unparseable expiry date.
                            try
                            {
                                GalvorioResponse = Header[0].Attributes["new_value"].ToString();

                                // Decryption uses the key derived in DecryptString; text stored
                                // under a different key fails here and lands in the catch.
                                string strDecryptResponse = DecryptString(GalvorioResponse);

                                DataContractJsonSerializer serializer1 = new DataContractJsonSerializer(typeof(JSONLicense));
                                MemoryStream stream1 = new MemoryStream(Encoding.UTF8.GetBytes(strDecryptResponse));
                                JSONLicense objJSONLicense = (JSONLicense)serializer1.ReadObject(stream1);

                                // IsSuccess is set to true because decryption and parsing both
                                // succeeded; every status decision below only changes IsActive,
                                // LicenseStatus and Message.
                                GetTrialPluginResponse resultdevice = new GetTrialPluginResponse();
                                resultdevice.SKU = objJSONLicense.SKU;
                                resultdevice.Domain = objJSONLicense.Domain;
                                resultdevice.IsTrial = objJSONLicense.IsTrial;
                                resultdevice.IsActive = objJSONLicense.IsActive;
                                resultdevice.ExpiryDate = objJSONLicense.ExpiryDate;
                                resultdevice.LicenseKey = objJSONLicense.LicenseKey;
                                resultdevice.IsSuccess = true;
                                resultdevice.EncryptedData = "";
                                resultdevice.allowed_user_count = objJSONLicense.allowed_user_count;

                                string strExpDate = "";

                                // With an expiry date, status depends only on the calendar date
                                // compared with today on the server clock, not on the stored
                                // IsActive.
                                if (resultdevice.ExpiryDate != null && resultdevice.ExpiryDate != "")
                                {
                                    // Takes the text before the first space and splits it on
                                    // hyphens as year, month and day; a time part after the space
                                    // is ignored.
                                    string[] arrDateTime1 = (resultdevice.ExpiryDate).Split(' ');
                                    string[] arrDate1 = arrDateTime1[0].Split('-');
                                    int yr1 = Convert.ToInt32(arrDate1[0]);
                                    int month1 = Convert.ToInt32(arrDate1[1]);
                                    int day1 = Convert.ToInt32(arrDate1[2]);
                                    DateTime dt1 = new DateTime(yr1, month1, day1);
                                    DateTime CurrDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);

                                    // Expired only when today is strictly later than the expiry
                                    // date, so the expiry day itself still counts as active.
                                    if (CurrDate > dt1)
                                    {
                                        objJSONLicense.IsActive = resultdevice.IsActive = false;
                                        if (resultdevice.IsTrial)
                                        {
                                            resultdevice.Message = "Your trial is expired.";
                                            resultdevice.LicenseStatus = "Trial-Expired";
                                        }
                                        else
                                        {
                                            resultdevice.LicenseStatus = "License-Expired";
                                            resultdevice.Message = "Your license is expired.";
                                        }
                                    }
                                    else
                                    {
                                        objJSONLicense.IsActive = resultdevice.IsActive = true;
                                        if (resultdevice.IsTrial)
                                        {
                                            // Both values are midnights, so Days counts whole
                                            // days. An expiry 10 days after today gives "expire in
                                            // 10 day(s)", and the expiry day itself gives 0.
                                            TimeSpan ts = (dt1 - CurrDate);
                                            int daysLeft = ts.Days;
                                            resultdevice.Message = "Your free trial will expire in " + daysLeft.ToString() + " day(s)";
                                            resultdevice.LicenseStatus = "Trial";
                                        }
                                        else
                                        {
                                            resultdevice.LicenseStatus = "License";
                                            // The message shows the raw expiry text, while the
                                            // fifth output field carries the user-formatted
                                            // version.
                                            resultdevice.Message = "The plugin has been activated and your next payment cycle will be initatied on " + resultdevice.ExpiryDate;
                                        }
                                    }

                                    string userId = context.UserId.ToString();

                                    // Strips a surrounding pair of braces by dropping the first
                                    // and last characters, so the value matches systemuserid.
                                    if (userId.Contains("{"))
                                    {
                                        userId = userId.Substring(1, userId.Length - 2);
                                    }

                                    query = new QueryExpression
                                    {
                                        EntityName = "usersettings",
                                        ColumnSet = new ColumnSet("dateformatstring"),
                                        Criteria =
                                {
                                    Conditions =
                                    {
                                        new ConditionExpression("systemuserid", ConditionOperator.Equal, userId ),
                                    }
                                }
                                    };

                                    DataCollection<Entity> objUserSetting = service.RetrieveMultiple(query).Entities;

                                    // Falls back to the raw expiry text when the user has no
                                    // settings row or no date format.
                                    strExpDate = resultdevice.ExpiryDate;

                                    if (objUserSetting.Count() > 0)
                                    {
                                        if (objUserSetting[0].Attributes.Contains("dateformatstring") && objUserSetting[0].Attributes["dateformatstring"] != null)
                                        {
                                            // Parses the expiry date the same way as above, then
                                            // applies the stored format as a .NET date format
                                            // string to a midnight DateTime.
                                            string[] arrDateFormat = (resultdevice.ExpiryDate).Split(' ');
                                            string[] fcount1 = arrDateFormat[0].Split('-');
                                            string dateformatstring = Convert.ToString(objUserSetting[0].Attributes["dateformatstring"]);
                                            int Modifiedyr = Convert.ToInt32(fcount1[0]);
                                            int Modifiedmonth = Convert.ToInt32(fcount1[1]);
                                            int Modifiedday = Convert.ToInt32(fcount1[2]);
                                            DateTime validto = new DateTime(Modifiedyr, Modifiedmonth, Modifiedday);
                                            strExpDate = validto.ToString(dateformatstring);
                                        }
                                    }
                                }
                                else
                                {
                                    // Without an expiry date, only a non-trial licence that the
                                    // payload already marks active is reported as an activated
                                    // licence. A trial, or an inactive payload, is reported
                                    // inactive, and its LicenseStatus stays null, which prints as
                                    // an empty field.
                                    if (!resultdevice.IsTrial && resultdevice.IsActive)
                                    {
                                        resultdevice.ExpiryDate = "";
                                        objJSONLicense.IsActive = resultdevice.IsActive = true;
                                        resultdevice.Message = "Your license is activated";
                                        resultdevice.LicenseStatus = "License";
                                    }
                                    else
                                    {
                                        objJSONLicense.IsActive = resultdevice.IsActive = false;
                                        resultdevice.Message = "There is no validupto date";
                                    }
                                }

                                // Field order matches AddLicense: success, active, trial, key,
                                // formatted expiry, status, message, SKU and allowed user count.
                                context.OutputParameters["LoadResponse"] = resultdevice.IsSuccess + "," + resultdevice.IsActive + "," + resultdevice.IsTrial + "," + resultdevice.LicenseKey + "," + strExpDate + "," + resultdevice.LicenseStatus + "," + resultdevice.Message + "," + resultdevice.SKU + "," + resultdevice.allowed_user_count;
                            }
                            catch (Exception ex)
                            {
                                // Error layout: false, five empty fields, the exception message,
                                // an empty MetaData field, and 0.
                                context.OutputParameters["LoadResponse"] = false + ",,,,,," + ex.Message + "," + MetaData + ",0";
                            }
                        }
                    }
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    context.OutputParameters["LoadResponse"] = false + ",,,,,," + ex.Message + "," + MetaData + ",0";
                }
            }
        }

        /// <summary>
        /// The key is the SHA-256 hash of the passphrase's ASCII bytes, which gives the 32 bytes
        /// AES-256 needs. CBC mode is used with a fresh 16-byte IV array that DecryptString builds
        /// the same way. The plaintext is encoded as ASCII, so non-ASCII characters become '?' and
        /// do not round-trip. The result is returned as Base64.
        /// </summary>
        public string EncryptString(string plainText)
        {
            string gentity = "<encryption-passphrase>";
            SHA256 sha256 = SHA256.Create();
            Byte[] hashedBytes = sha256.ComputeHash(Encoding.ASCII.GetBytes(gentity));
            byte[] arrIV = new byte[16];
            Aes objAes = Aes.Create();
            objAes.Mode = CipherMode.CBC;
            objAes.Key = hashedBytes;
            objAes.IV = arrIV;

            MemoryStream memoryStream = new MemoryStream();
            ICryptoTransform encryptor = objAes.CreateEncryptor();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);

            // Convert the data to a byte array.
            byte[] toEncrypt = Encoding.ASCII.GetBytes(plainText);

            // Write all data to the crypto stream and flush it.
            cryptoStream.Write(toEncrypt, 0, toEncrypt.Length);
            // FlushFinalBlock pads and writes the last block; without it the final bytes would be
            // missing from the memory stream.
            cryptoStream.FlushFinalBlock();

            // Get the encrypted array of bytes.
            byte[] encrypted = memoryStream.ToArray();
            // ToArray has already copied the bytes, so closing the streams afterwards does not
            // affect the returned text.
            memoryStream.Close();
            cryptoStream.Close();
            string paymentToken = Convert.ToBase64String(encrypted, 0, encrypted.Length);
            return paymentToken;
        }

        /// <summary>
        /// Inverse of EncryptString, using the same key derivation, mode and IV. The Base64 text is
        /// decoded and written through a write-mode CryptoStream into memory. Bad Base64 throws a
        /// FormatException, and a wrong key or altered text typically fails padding removal and
        /// throws. The finally block closes the streams, and the exception reaches the caller's
        /// catch.
        /// </summary>
        public string DecryptString(string cipherText)
        {
            // Declare the string used to hold
            // the decrypted text.
            string gentity = "<encryption-passphrase>";
            SHA256 sha256 = SHA256.Create();
            Byte[] hashedBytes = sha256.ComputeHash(Encoding.ASCII.GetBytes(gentity));
            byte[] arrIV = new byte[16];
            Aes objAes = Aes.Create();
            objAes.Mode = CipherMode.CBC;
            objAes.Key = hashedBytes;
            objAes.IV = arrIV;

            MemoryStream memoryStream = new MemoryStream();

            string descrypted = string.Empty;
            // Create decrytor to perform the stream transform.
            ICryptoTransform decryptor = objAes.CreateDecryptor();
            // Declare the stream used to decrypt to an in memory
            // array of bytes.
            CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write);
            try
            {
                // Convert the ciphertext string into a byte array.
                Byte[] fromEncrypt = Convert.FromBase64String(cipherText);

                // Decrypt the data.
                cryptoStream.Write(fromEncrypt, 0, fromEncrypt.Length);

                // Padding is checked and removed here; the remaining bytes are decoded as ASCII.
                cryptoStream.FlushFinalBlock();

                // Get the decrypted array of bytes.
                Byte[] toEncrypt = memoryStream.ToArray();

                // Convert the byte array back into a string.
                descrypted = Encoding.ASCII.GetString(toEncrypt, 0, toEncrypt.Length);
            }
            finally
            {
                // Close both the MemoryStream and the CryptoStream.
                memoryStream.Close();
                cryptoStream.Close();
            }

            // Return the decrypted data.
            return descrypted;
        }
    }
}
