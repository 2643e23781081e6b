/*
 * Sends an assignment notification email when a target record points to an aoc_otheroperation row
 * named "SingleUserAssign". The plug-in reads that row, deserializes its aoc_activitydatajson into
 * RecordDetails objects and uses only the first one. It builds an HTML email from the calling user
 * to the user named there and then creates and sends it. Any failure inside the main path is
 * rethrown as InvalidPluginExecutionException. DecryptString is a separate helper that turns
 * Base64 AES-CBC ciphertext back into ASCII text, and RecordDetails is the data contract the JSON
 * must match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Crm.Sdk.Samples
{
    /// <summary>
    /// Email_Owner_Change Plugin.
    /// </summary>    
    public class Email_Owner_Change : IPlugin
    {
        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <remarks>
        /// For improved performance, Microsoft CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService =
             (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // The context's UserId is used twice: to create the organization service and as the
            // email's sender.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Nothing happens unless Target is a full Entity; a request whose Target is another
            // type passes through untouched.
            if (context.InputParameters.Contains("Target") &&
            context.InputParameters["Target"] is Entity)
            {
                Entity entitytarget = (Entity)context.InputParameters["Target"];
                // A missing attribute, a bad GUID, an empty JSON array or a failed query all end
                // up in one of the two handlers below.
                try
                {
                    IOrganizationServiceFactory serviceFactory =
                      (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // The service acts as the calling user, so the queries, the email creation and
                    // the send all run with that user's privileges.
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                    // The InputParameters collection contains all the data passed in the message request.
                    Guid fromUserId = context.UserId;

                    // The target must carry aoc_otheroperationid, or the indexer throws
                    // KeyNotFoundException. The value's string form must also parse as a GUID, or
                    // the Guid constructor throws FormatException.
                    Guid otherOperationId = new Guid(entitytarget.Attributes["aoc_otheroperationid"].ToString());

                    // The filter is on the primary key, so this returns zero rows or one row.
                    QueryExpression queryOtherOperation = new QueryExpression
                    {
                        EntityName = "aoc_otheroperation",
                        ColumnSet = new ColumnSet("aoc_activitydatajson", "aoc_name", "aoc_organizationurl",
                          "aoc_otheroperationid", "aoc_schemaname"),
                        Criteria =
                        {
                            FilterOperator = LogicalOperator.And,
                            Conditions =
                            {
                                new ConditionExpression {
                                    AttributeName = "aoc_otheroperationid",
                                    Operator = ConditionOperator.Equal,
                                    Values = { otherOperationId }}
                            }
                        }
                    };

                    DataCollection<Entity> entityOtherOperations = service.RetrieveMultiple(queryOtherOperation).Entities;
                    // If no row matches, the plug-in ends quietly without an email or an error.
                    if (entityOtherOperations.Count > 0)
                    {

                        if (entityOtherOperations[0].Attributes.Contains("aoc_name"))
                        {
                            // Optional columns default to empty strings. An empty organizationUrl
                            // produces a relative link that starts at "/main.aspx".
                            string organizationUrl = "";
                            if (entityOtherOperations[0].Attributes.Contains("aoc_organizationurl"))
                            {
                                organizationUrl = entityOtherOperations[0].Attributes["aoc_organizationurl"].ToString();
                            }
                            string otherOperationName = "";
                            if (entityOtherOperations[0].Attributes.Contains("aoc_name"))
                            {
                                otherOperationName = entityOtherOperations[0].Attributes["aoc_name"].ToString();
                            }
                            string schemaName = "";
                            if (entityOtherOperations[0].Attributes.Contains("aoc_schemaname"))
                            {
                                schemaName = entityOtherOperations[0].Attributes["aoc_schemaname"].ToString();
                            }

                            // This is a case-sensitive ordinal comparison; any other operation
                            // name, or different casing, sends nothing.
                            if (otherOperationName == "SingleUserAssign")
                            {
                                if (entityOtherOperations[0].Attributes.Contains("aoc_activitydatajson"))
                                {
                                    string passedJson = entityOtherOperations[0].Attributes["aoc_activitydatajson"].ToString();
                                    List<RecordDetails> details = null;

                                    // The JSON must be an array of objects keyed by RecordDetails
                                    // member names. If it parses to something else, `as` yields
                                    // null and the access below throws NullReferenceException. An
                                    // empty array throws ArgumentOutOfRangeException instead.
                                    // Either exception reaches the generic handler.
                                    MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(passedJson));
                                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<RecordDetails>));
                                    details = ser.ReadObject(ms) as List<RecordDetails>;
                                    ms.Close();

                                    Guid senderMailbox = fromUserId;

                                    // The query looks up the sender's fullname by the calling
                                    // user's id. Entities[0] throws if the query returns no row.
                                    QueryExpression senderSystemUserQuery = new QueryExpression
                                    {
                                        Distinct = true,
                                        EntityName = "systemuser",
                                        ColumnSet = new ColumnSet("fullname"),
                                        Criteria =
                                        {
                                            Filters =
                                            {
                                                new FilterExpression(LogicalOperator.And)
                                                {
                                                    Conditions = { new ConditionExpression
                                                    ("systemuserid", ConditionOperator.Equal, senderMailbox)}
                                                }
                                            }
                                        }
                                    };

                                    var result = service.RetrieveMultiple(senderSystemUserQuery);
                                    var fromUserName = result.Entities[0].Attributes["fullname"];

                                    // Define an email addressed to the user.
                                    Entity sender = new Entity("activityparty");
                                    sender["partyid"] = new EntityReference("systemuser", senderMailbox);
                                    string ToUserName = details[0].ToUserName.ToString();
                                    string ToUserId = details[0].ToUserId.ToString();
                                    Entity recipient = new Entity("activityparty");
                                    // The recipient comes only from the first JSON entry's
                                    // ToUserId; any further entries in the array are ignored.
                                    recipient["partyid"] = new EntityReference("systemuser", new Guid(ToUserId));

                                    // Create an e-mail message.
                                    Entity email = new Entity("email");
                                    email.LogicalName = "email";
                                    email["subject"] = "Calendar 365:Owner Change Notification";
                                    string emailBody = "";
                                    emailBody += "Hello,";
                                    emailBody += "<div>";
                                    emailBody += "<br>";
                                    emailBody += "<div id=\"signature\"></div>";
                                    emailBody += "<div>You have been assigned ownership of:</div>";
                                    emailBody += "</div>";
                                    emailBody += "<div><br></div>";
                                    // The link is organizationUrl + "/main.aspx?etn=" + schemaName
                                    // + "&id=" + ActivityId + "&pagetype=entityrecord". With
                                    // schemaName "task", for example, it opens that task's form.
                                    // HtmlEncode turns each & into &amp;, which browsers decode
                                    // back inside the href. The same encoding makes quotes and
                                    // angle brackets in record values display as text rather than
                                    // act as markup.
                                    emailBody += "<div><b>" + WebUtility.HtmlEncode(details[0].ActivityName) + ": </b>" + "<a href='" +
                                        WebUtility.HtmlEncode(organizationUrl + "/main.aspx?etn=" + schemaName + "&id=" + details[0].ActivityId +
                                        "&pagetype=entityrecord") + "' target='_blank'>" +
                                        WebUtility.HtmlEncode(details[0].Subject) + "</a>"+"</div>";
                                    emailBody += "<br>";
                                    // The "Assigned By" name is taken from the JSON's
                                    // FromUserName, not from the fullname queried for the sender.
                                    emailBody += "<div><b>Assigned By: </b>" + WebUtility.HtmlEncode(details[0].FromUserName) + "</div>";

                                    email["description"] = emailBody;
                                    // Email parties are arrays of activityparty entities, each
                                    // wrapping an EntityReference in partyid.
                                    email["to"] = new Entity[] { recipient };
                                    email["from"] = new Entity[] { sender };
                                    email["actualdurationminutes"] = 1;

                                    // Create the email in CRM.
                                    Guid emailId = service.Create(email);

                                    // Create only stores a draft email. This request, with
                                    // IssueSend set to true, asks the platform to actually send
                                    // it.
                                    var sendMailReq = new SendEmailRequest();
                                    sendMailReq.EmailId = emailId;
                                    sendMailReq.IssueSend = true;
                                    sendMailReq.TrackingToken = "";

                                    service.Execute(sendMailReq);
                                }
                            }

                        }
                    }
                }

                catch (FaultException<OrganizationServiceFault> ex)
                {
                    // Service faults keep the original exception as the inner exception, so fault
                    // details stay available in the trace.
                    throw new InvalidPluginExecutionException("An error occurred in plug-in.", ex);
                }

                catch (Exception ex)
                {
                    // Any other exception keeps only its message, prefixed with "Map plugin:"; its
                    // stack trace is not carried forward.
                    throw new InvalidPluginExecutionException($"Map plugin: {ex.Message}");
                }
            }
        }
        /// <summary>
        /// Decodes Base64, then decrypts with AES in CBC mode. The key is the SHA-256 hash of a
        /// fixed string's ASCII bytes, and the IV is a 16-byte block that is the same on every
        /// call. Invalid Base64 throws FormatException, and a wrong key or bad padding throws
        /// CryptographicException. Either way the streams are closed and the exception propagates
        /// to the caller.
        /// </summary>
        public string DecryptString(string cipherText)
        {
            string shaKey = "<encryption-key>";

            //Create SHA256 hash of encryyption key
            SHA256 shaProvider = SHA256.Create();
            // SHA-256 always yields 32 bytes, so AES runs with a 256-bit key.
            byte[] hash = shaProvider.ComputeHash(Encoding.ASCII.GetBytes(shaKey));

            //all-zero IV
            byte[] initVector = new byte[16];

            //Create decryptor
            Aes aesManaged = Aes.Create();
            // Padding is left at the Aes default, PKCS7, which FlushFinalBlock checks and strips.
            aesManaged.Mode = CipherMode.CBC;
            aesManaged.Key = hash;
            aesManaged.IV = initVector;

            MemoryStream memoryStream = new MemoryStream();
            ICryptoTransform decryptor = aesManaged.CreateDecryptor();
            // In write mode, ciphertext written into cryptoStream comes out as plaintext in
            // memoryStream.
            CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write);

            string decrypted = String.Empty;

            try
            {
                //convert from Base64 to binary
                byte[] bytes = Convert.FromBase64String(cipherText);

                //decrypt
                cryptoStream.Write(bytes, 0, bytes.Length);
                // The last block is only decrypted and unpadded here; reading memoryStream before
                // this call would miss it.
                cryptoStream.FlushFinalBlock();

                //convert into a string
                byte[] decryptArray = memoryStream.ToArray();
                // ASCII decoding replaces any byte above 127 with '?', so non-ASCII plaintext does
                // not round-trip.
                decrypted = Encoding.ASCII.GetString(decryptArray, 0, decryptArray.Length);
            }
            finally
            {
                memoryStream.Close();
                cryptoStream.Close();
            }

            return decrypted;
        }
    }

    /// <summary>
    /// Each JSON array element maps to one RecordDetails by exact member name. Members absent from
    /// the JSON keep their defaults: null for strings and Guid.Empty for GUIDs. Guid members expect
    /// GUID strings in the JSON.
    /// </summary>
    [DataContract]
    public class RecordDetails
    {
        [DataMember]
        public Guid FromUserId { get; set; }
        [DataMember]
        public string FromUserName { get; set; }
        [DataMember]
        public Guid ActivityId { get; set; }
        [DataMember]
        public string ActivityName { get; set; }
        [DataMember]
        public string Subject { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string ToUserName { get; set; }
        [DataMember]
        public Guid ToUserId { get; set; }
    }
}
