/*
 * Plug-in that takes a record reference, follows its new_datatableid value to a new_briritiadata
 * record, and sends that record's stored value and licence key, along with the user's time-zone
 * name, to a remote licensing service over WCF. The JSON reply is read into
 * GetTrialPluginResponse. If the reply reports success and its message does not mention a wrong
 * key, the reply's encrypted data, SKU and key are written back to the same record. The outcome
 * goes to the DataResponse output parameter as nine comma-separated fields. Failures use the same
 * layout with false first and the error text seventh.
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
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;

    // Represents the Plug-in.
    public class AddLicense : IPlugin
    {
        // Called by the platform to execute the step in the context of the transaction.
        public void Execute(IServiceProvider serviceProvider)
        {
            // Filled with the product once it is read, so the inner catch can return it in the
            // eighth field; the outer catch always returns it empty.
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

                // Only organization-service faults are caught at this level; other exceptions from
                // the two lookups, such as a value that does not parse as a Guid, propagate out of
                // Execute without setting DataResponse.
                try
                {
                    // Obtain the organization service reference.
                    IOrganizationServiceFactory serviceFactory =
                        (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // Service calls run as the calling user, so these queries and the later update
                    // are subject to that user's privileges.
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
                    string GalvorioResponse = "";
                    Guid RECID = currentRef.Id;
                    // Finds the record the message targets and reads which new_briritiadata record
                    // it points at through new_datatableid.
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

                    // If the target record is not found, or the linked record below is missing,
                    // the method returns without writing DataResponse.
                    if (recApp.Count > 0)
                    {
                        // The attribute's text form is parsed as a Guid, so it must hold text that
                        // parses as one.
                        Guid ParentId = new Guid(recApp[0].Attributes["new_datatableid"].ToString());

                        // new_value is sent to the service, new_product is echoed back on failure,
                        // and new_tempdata carries the licence key.
                        query = new QueryExpression
                        {
                            Distinct = false,
                            EntityName = "new_briritiadata",
                            ColumnSet = new ColumnSet("new_product", "new_value", "new_tempdata"),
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
                            // Declared outside the try so that both the catch and the finally can
                            // reach the factory after a failure partway through setup.
                            ChannelFactory<DCRMPluginLicenseIService> factory = null;
                            try
                            {
                                string _UserId = context.UserId.ToString();
                                string timezone = context.UserId.ToString();

                                // Drops the first and last characters when braces are present,
                                // turning "{id}" into "id" so it matches the systemuserid
                                // condition.
                                if (_UserId.Contains("{"))
                                {
                                    _UserId = _UserId.Substring(1, _UserId.Length - 2);
                                }

                                // The locale and time-zone code drive the time-zone name lookup;
                                // the date format is used later to render the expiry date.
                                query = new QueryExpression
                                {
                                    EntityName = "usersettings",
                                    ColumnSet = new ColumnSet("dateformatstring", "localeid", "timezonecode"),
                                    Criteria =
                                {
                                    Conditions =
                                    {
                                        new ConditionExpression("systemuserid", ConditionOperator.Equal, _UserId ),
                                    }
                                }
                                };

                                DataCollection<Entity> objUserSetting = service.RetrieveMultiple(query).Entities;
                                // All three settings must be present and non-null before the
                                // time-zone name is looked up; otherwise timezone keeps the value
                                // assigned to it above.
                                if (objUserSetting[0].Attributes.Contains("dateformatstring") && objUserSetting[0].Attributes["dateformatstring"] != null && objUserSetting[0].Attributes.Contains("localeid") && objUserSetting[0].Attributes["localeid"] != null && objUserSetting[0].Attributes.Contains("timezonecode") && objUserSetting[0].Attributes["timezonecode"] != null)
                                {
                                    string Locale = Convert.ToString(objUserSetting[0].Attributes["localeid"]);
                                    int timecode = Convert.ToInt32(objUserSetting[0].Attributes["timezonecode"]);

                                    QueryExpression query1 =
                                    new QueryExpression("timezonedefinition");
                                    query1.ColumnSet = new ColumnSet(
                                        "standardname"
                                    );
                                    query1.Criteria.AddCondition("timezonecode",
                                        ConditionOperator.Equal, timecode);

                                    EntityCollection TimeZones = service.RetrieveMultiple(query1);
                                    // The standard name is used only when exactly one definition
                                    // matches the code; zero or several matches leave timezone
                                    // unchanged.
                                    if (TimeZones.Entities.Count == 1)
                                    {
                                        timezone = TimeZones.Entities[0]["standardname"].ToString();
                                    }
                                }

                                // new_value and new_product must be present and non-null, or
                                // ToString throws and the catch below reports the error.
                                // new_tempdata is optional, and an absent key is sent as an empty
                                // string.
                                GalvorioResponse = Header[0].Attributes["new_value"].ToString();
                                string _Product = Header[0].Attributes["new_product"].ToString();
                                string LicenseKey = "";
                                if (Header[0].Attributes.Contains("new_tempdata") && Header[0].Attributes["new_tempdata"] != null)
                                {
                                    LicenseKey = Convert.ToString(Header[0].Attributes["new_tempdata"]);
                                }

                                MetaData = _Product;

                                // Builds a plain HTTP binding with keep-alive turned off, so the
                                // call does not hold a connection open after the request
                                // completes.
                                EndpointAddress address = new EndpointAddress("http://licensing.example/DCRMPluginLicense.svc");
                                var httpb = new System.ServiceModel.Channels.HttpTransportBindingElement();
                                httpb.KeepAliveEnabled = false;
                                var bindingElements = new System.ServiceModel.Channels.BindingElement[] { httpb };
                                var binding = new System.ServiceModel.Channels.CustomBinding(bindingElements);

                                factory = new ChannelFactory<DCRMPluginLicenseIService>(binding, address);
                                DCRMPluginLicenseIService proxy = factory.CreateChannel();

                                string strResponse;
                                // The proxy returns the service's reply as JSON text, which is
                                // parsed below.
                                strResponse = proxy.AddPluginLicenseKey(GalvorioResponse, LicenseKey, timezone);

                                // Without DataContract attributes, DataContractJsonSerializer maps
                                // JSON members to GetTrialPluginResponse's public properties by
                                // name, so the service's member names must match them exactly;
                                // members missing from the JSON keep their defaults.
                                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(GetTrialPluginResponse));
                                MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(strResponse));
                                GetTrialPluginResponse resultdevice = (GetTrialPluginResponse)serializer.ReadObject(stream);

                                string strExpDate = "";

                                // The record is updated only on success and only when the
                                // lower-cased message does not contain "wrong license key"; on any
                                // other result the expiry field stays empty.
                                if (resultdevice.IsSuccess)
                                {
                                    if (!resultdevice.Message.ToLower().Contains("wrong license key"))
                                    {
                                        // Re-reads the record and overwrites all three columns
                                        // with the reply, so CheckLicenseOnLoad later decrypts the
                                        // new value.
                                        Entity entity = service.Retrieve("new_briritiadata", ParentId, new ColumnSet("new_product", "new_value", "new_tempdata"));
                                        entity["new_value"] = resultdevice.EncryptedData;
                                        entity["new_product"] = resultdevice.SKU;
                                        entity["new_tempdata"] = resultdevice.LicenseKey;
                                        service.Update(entity);

                                        // Starts from the raw expiry text and reformats it only
                                        // when the user has a date format set.
                                        if (resultdevice.ExpiryDate != null && resultdevice.ExpiryDate != "")
                                        {
                                            strExpDate = resultdevice.ExpiryDate;
                                            if (objUserSetting.Count() > 0)
                                            {
                                                if (objUserSetting[0].Attributes.Contains("dateformatstring") && objUserSetting[0].Attributes["dateformatstring"] != null)
                                                {
                                                    // Takes the text before the first space and splits
                                                    // it on hyphens as year, month and day. Any time
                                                    // part is dropped, and a malformed date throws into
                                                    // the catch below.
                                                    string[] arrDateFormat = (resultdevice.ExpiryDate).Split(' ');
                                                    string[] fcount1 = arrDateFormat[0].Split('-');
                                                    string dateformatstring = Convert.ToString(objUserSetting[0].Attributes["dateformatstring"]);
                                                    int Modifiedyr = Convert.ToInt32(fcount1[0]);
                                                    int Modifiedmonth = Convert.ToInt32(fcount1[1]);
                                                    int Modifiedday = Convert.ToInt32(fcount1[2]);
                                                    DateTime validto = new DateTime(Modifiedyr, Modifiedmonth, Modifiedday);
                                                    // The stored format is applied as a .NET date format
                                                    // string to a midnight DateTime built from those
                                                    // three parts.
                                                    strExpDate = validto.ToString(dateformatstring);
                                                }
                                            }
                                        }
                                    }
                                }


                                // Fields in fixed order are success, active, trial, key, formatted
                                // expiry, status, message, SKU and allowed user count; booleans
                                // print as True or False, and null strings print as empty fields.
                                context.OutputParameters["DataResponse"] = resultdevice.IsSuccess + "," + resultdevice.IsActive + "," + resultdevice.IsTrial + "," + resultdevice.LicenseKey + "," + strExpDate + "," + resultdevice.LicenseStatus + "," + resultdevice.Message + "," + resultdevice.SKU + "," + resultdevice.allowed_user_count;
                            }
                            catch (Exception ex)
                            {
                                if (factory != null)
                                {
                                    // Abort tears the factory down at once after a failure instead
                                    // of waiting for a graceful close.
                                    factory.Abort();
                                }
                                // Same nine-field layout with false first, the exception message
                                // seventh, the product eighth, and a user count of 0.
                                context.OutputParameters["DataResponse"] = false + ",,,,,," + ex.Message + "," + MetaData + ",0";
                            }
                            finally
                            {
                                if (factory != null)
                                {
                                    factory.Close();
                                }
                            }
                        }
                    }
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    // Covers faults from the two lookups, which happen before MetaData is set, so
                    // the eighth field is empty here.
                    context.OutputParameters["DataResponse"] = false + ",,,,,," + ex.Message + "," + MetaData + ",0";
                }
            }
        }
    }

    /// <summary>
    /// Reply shape of the licensing service; CheckLicenseOnLoad also fills it by hand from the
    /// decrypted licence, so both plug-ins produce the same output fields.
    /// </summary>
    public class GetTrialPluginResponse
    {
        public string LicenseKey { get; set; }
        /// <summary>
        /// Stored back into new_value on success; this is the ciphertext CheckLicenseOnLoad
        /// decrypts.
        /// </summary>
        public string EncryptedData { get; set; }
        public string SKU { get; set; }
        public string Domain { get; set; }
        public bool IsSuccess { get; set; }
        public bool IsTrial { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Must begin with year-month-day separated by hyphens, as the date parsing in both
        /// plug-ins requires.
        /// </summary>
        public string ExpiryDate { get; set; }
        public string LicenseStatus { get; set; }
        /// <summary>
        /// Checked for "wrong license key" before any update; it is also the seventh output field.
        /// </summary>
        public string Message { get; set; }
        public int allowed_user_count { get; set; }
    }

    /// <summary>
    /// JSON contract for the decrypted contents of new_value. The Name values fix the JSON member
    /// names independently of the property names.
    /// </summary>
    [DataContract]
    public class JSONLicense
    {
        [DataMember(Name = "LicenseKey")]
        public string LicenseKey { get; set; }

        [DataMember(Name = "SKU")]
        public string SKU { get; set; }

        [DataMember(Name = "Domain")]
        public string Domain { get; set; }

        [DataMember(Name = "IsTrial")]
        public bool IsTrial { get; set; }

        [DataMember(Name = "IsActive")]
        public bool IsActive { get; set; }

        [DataMember(Name = "ExpiryDate")]
        public string ExpiryDate { get; set; }

        /// <summary>
        /// Stays 0 when the member is absent from the JSON.
        /// </summary>
        [DataMember(Name = "allowed_user_count")]
        public int allowed_user_count { get; set; }
    }
}
