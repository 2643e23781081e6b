/*
 * Sends a reminder email when a task, fax, phone call, email, letter, appointment or service
 * appointment reaches this plugin as the Target entity. Execute reads the stored activity and the
 * first aoc_calendarconfiguration row, which holds an enable flag and a lead time in minutes for
 * each activity type. When reminders are enabled and the activity has both scheduled dates, it
 * resolves names and recipients, converts the dates to the calling user's time zone through
 * RetrieveCurrentUsersSettings and RetrieveLocalTimeFromUTCTime, then creates the email and issues
 * SendEmailRequest. Every service call runs as the calling user, and any failure is rethrown as
 * InvalidPluginExecutionException. EncryptString and DecryptString are a separate pair that turn a
 * string into base64 AES ciphertext and back with the same derived key and IV.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;
using System.Data;
using System.Web;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;

namespace SendEmailNotificationForAllActivity
{
    /// <summary>
    /// The class declares no fields, so nothing carries over between Execute calls and one instance
    /// can serve several calls at once; everything comes from the service provider on each call.
    /// </summary>
    public class SendNotification : IPlugin
    {
        /// <summary>
        /// Runs the whole flow in one pass: it checks the Target, picks the branch for the
        /// activity's logical name, and for that branch reads the configuration, the activity, user
        /// names and parties before it builds, creates and sends one email. At most one branch
        /// matches because each test compares the same LogicalName with a different value.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // The execution context supplies the Target input parameter and the UserId that later
            // sets who the service acts as, who signs the mail and whose time zone is used.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));


            // Execute acts only when Target is a full Entity. When Target is missing or is some
            // other type, such as an EntityReference, the method returns without touching the
            // service.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {

                Entity entity = (Entity)context.InputParameters["Target"];
                // Any logical name outside these seven activity types returns at once, before an
                // organization service is created, so other entities cost no service calls.
                if (entity.LogicalName != "task" && entity.LogicalName != "fax" && entity.LogicalName != "phonecall" && entity.LogicalName != "email" && entity.LogicalName != "letter" && entity.LogicalName != "appointment" && entity.LogicalName != "serviceappointment")
                {
                    return;
                }
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // The service is created for context.UserId, so every retrieve, create and send
                // below runs with that user's privileges. It also makes EqualUserId in
                // RetrieveCurrentUsersSettings resolve to that same user.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                // Every exception thrown in the branches lands in the outer catch and is wrapped
                // again. This includes the InvalidPluginExecutionException thrown around
                // SendEmail, so a send failure's message carries both prefixes.
                try
                {

                    // The Target has to carry the activityid attribute itself. A Target without it
                    // skips every branch even when its Id is set, and no reminder is produced.
                    if (entity.Attributes.Contains("activityid"))
                    {




                        // In the task branch the reminder goes only to the task's owner, and only
                        // when the owner is a systemuser. Fax, phone call, email, letter and
                        // appointment address activity parties instead.
                        if (entity.LogicalName == "task")
                        {
                            Guid activityId = entity.Id;

                            // The branch re-reads the stored task instead of using the Target's
                            // attributes, so subject, dates and owner come from the saved record
                            // even when the Target holds only some columns.
                            Entity emailtask = service.Retrieve("task", activityId, new ColumnSet(new string[] { "activityid", "subject", "scheduledstart", "scheduledend", "ownerid" }));

                            DateTime startdate = new DateTime();
                            DateTime enddate = new DateTime();
                            string subject = "";
                            Guid ownerid = new Guid();
                            // The query has no criteria and no ordering, so the first row the
                            // service returns supplies the settings. With several configuration
                            // rows, the one used is whichever comes back first.
                            QueryExpression configurationquery = new QueryExpression()
                            {
                                Distinct = false,
                                EntityName = "aoc_calendarconfiguration",

                                ColumnSet = new ColumnSet(new string[] {
                                        "aoc_isemail_reminder_task","aoc_email_notification_minutes_task"}),

                            };
                            Boolean emailreminder_bool = false;
                            int notificationminutes = 0;
                            DataCollection<Entity> configurationcollection = service.RetrieveMultiple(configurationquery).Entities;
                            // With no configuration row the flag stays false and the branch does
                            // nothing. When a row lacks either column, the Attributes indexer
                            // throws and the outer catch reports it.
                            if (configurationcollection.Count > 0)
                            {
                                // Both values are parsed from their string form. The flag must
                                // print as True or False and the minutes as a whole number, for
                                // example 15; anything else throws a FormatException, which is
                                // wrapped by the outer catch.
                                emailreminder_bool = Boolean.Parse(configurationcollection[0].Attributes["aoc_isemail_reminder_task"].ToString());
                                notificationminutes = Int32.Parse(configurationcollection[0].Attributes["aoc_email_notification_minutes_task"].ToString());
                            }

                            // All four conditions must hold: reminders enabled, both scheduled
                            // dates present, and an owner reference whose entity is systemuser. A
                            // team-owned task therefore gets no reminder, and the cast throws if
                            // ownerid is absent from the retrieved record.
                            if (emailreminder_bool == true && emailtask.Contains("scheduledstart") && emailtask.Contains("scheduledend") && ((EntityReference)emailtask.Attributes["ownerid"]).LogicalName == "systemuser")
                            {

                                if (emailtask != null)
                                {
                                    subject = emailtask.GetAttributeValue<string>("subject");
                                    // Parsing with AssumeUniversal together with AdjustToUniversal
                                    // yields a DateTime of Kind Utc that holds the stored UTC
                                    // instant. This copy later becomes the send time.
                                    startdate = DateTime.Parse(emailtask.Attributes["scheduledstart"].ToString(), null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                                    enddate = DateTime.Parse(emailtask.Attributes["scheduledend"].ToString());
                                    ownerid = ((EntityReference)emailtask.Attributes["ownerid"]).Id;
                                }
                                DateTime scheduledstart = new DateTime();
                                DateTime scheduledend = new DateTime();

                                // Only AssumeUniversal is used here, so the value is converted to
                                // the server's local time and gets Kind Local.
                                // RetrieveLocalTimeFromUTCTime calls ToUniversalTime on it, which
                                // brings it back to the same UTC instant before the conversion
                                // request.
                                scheduledstart = DateTime.Parse(emailtask.Attributes["scheduledstart"].ToString(), null, DateTimeStyles.AssumeUniversal);
                                scheduledend = DateTime.Parse(emailtask.Attributes["scheduledend"].ToString(), null, DateTimeStyles.AssumeUniversal);


                                // The time zone comes from the calling user's settings, not the
                                // owner's, so the dates shown in the email follow the user whose
                                // action fired the step.
                                int? usertimezone = RetrieveCurrentUsersSettings(service);
                                // Each conversion is its own LocalTimeFromUtcTimeRequest round
                                // trip, so start and end cost two service calls after the one
                                // settings query.
                                var localTime = RetrieveLocalTimeFromUTCTime(scheduledstart, usertimezone, service);
                                var localTime2 = RetrieveLocalTimeFromUTCTime(scheduledend, usertimezone, service);
                                // Looks up the owner's full name. The nested filter holds a single
                                // condition, so its Or operator makes it a plain equality match on
                                // systemuserid.
                                QueryExpression queryUser = new QueryExpression()
                                {
                                    Distinct = true,
                                    EntityName = "systemuser",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "fullname"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("systemuserid", ConditionOperator.Equal, ownerid)

                                                }
                                            }
                                        }
                                    }

                                };
                                DataCollection<Entity> userCollection = service.RetrieveMultiple(queryUser).Entities;
                                // Indexing [0] throws when no systemuser row matches or fullname
                                // is empty, and the outer catch then reports it. The fax, phone
                                // call, email, letter and appointment branches fall back to the
                                // owner reference's Name instead.
                                string resource = userCollection[0].Attributes["fullname"].ToString();

                                // queryUser is rebuilt for the calling user, whose full name
                                // becomes the notifier that signs the email body.
                                queryUser = new QueryExpression()
                                {
                                    Distinct = true,
                                    EntityName = "systemuser",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "fullname"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("systemuserid", ConditionOperator.Equal, context.UserId)

                                                }
                                            }
                                        }
                                    }

                                };
                                DataCollection<Entity> userCollection2 = service.RetrieveMultiple(queryUser).Entities;
                                // This index also throws when the calling user has no systemuser
                                // row, which stops the reminder before anything is created.
                                string notifier = userCollection2[0].Attributes["fullname"].ToString();






                                // The table is built by concatenation. Subject and resource pass
                                // through HtmlEncode, so a subject such as A<B appears as A&lt;B.
                                // The dates are inserted with DateTime's default ToString, so
                                // their format follows the server's current culture.
                                string table = "";
                                table = "<table style='width:auto; min-width:30%; max-width:60%; border-collapse: collapse; border:1px solid #ececec;'>";
                                table = table + "<tbody><tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Event Type </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>Task</td>";
                                table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Event </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + System.Net.WebUtility.HtmlEncode(subject) + "</td></tr>";

                                table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Start Date </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + localTime + "</td></tr>";
                                table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>End Date </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + localTime2 + "</td></tr>";
                                table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Resource </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + System.Net.WebUtility.HtmlEncode(resource) + "</td></tr>";
                                table = table + "</tbody></table>";



                                // partys holds the single To recipient, the owner, and partys2
                                // holds the sender, the calling user. Each party entity needs only
                                // partyid set as an EntityReference.
                                Entity[] partys = { new Entity("activityparty") };
                                partys[0]["partyid"] = new EntityReference("systemuser", ownerid);
                                Entity[] partys2 = { new Entity("activityparty") };
                                partys2[0]["partyid"] = new EntityReference("systemuser", context.UserId);
                                Entity email = new Entity("email");
                                email.LogicalName = "email";
                                // The subject prefix names the activity type, so each branch can
                                // be told apart in the recipient's mailbox.
                                email["subject"] = "Reminder for Task : " + subject;
                                // The greeting uses the owner's encoded full name, which fits
                                // because the owner is the only recipient in this branch.
                                email["description"] = "<h3>Hi " + System.Net.WebUtility.HtmlEncode(resource) + ", </h3><br/>This email is sent to remind you about your event.<br/><br/>" + table + "<br/><br/>Best Regards,<br/>" + System.Net.WebUtility.HtmlEncode(notifier);

                                // Negating the lead time moves the send time earlier. With 30
                                // minutes and a start of 14:00 UTC, startdate becomes 13:30 UTC,
                                // and a configured 0 leaves it at the start itself.
                                notificationminutes = notificationminutes * -1;
                                startdate = startdate.AddMinutes(notificationminutes);
                                // startdate already has Kind Utc from the parse at the top of the
                                // branch, so ConvertTimeToUtc returns it unchanged. A value of
                                // Kind Local would instead be shifted by the server's offset.
                                startdate = TimeZoneInfo.ConvertTimeToUtc(startdate);
                                email["scheduledstart"] = startdate;
                                // The same instant goes into scheduledstart and
                                // delayedemailsendtime, so the email record carries the reminder
                                // time computed above.
                                email["delayedemailsendtime"] = startdate;
                                email["to"] = partys;
                                email["actualdurationminutes"] = 1;
                                email["from"] = partys2;



                                // Create returns the new email's id, which SendEmailRequest needs,
                                // so the record must exist before the send is issued.
                                Guid emailID = service.Create(email);

                                try
                                {
                                    // Use the SendEmail message to send an e-mail message.

                                    SendEmailRequest sendEmailreq = new SendEmailRequest
                                    {
                                        EmailId = emailID,
                                        IssueSend = true,
                                        TrackingToken = ""
                                    };

                                    // IssueSend set to true asks the platform to send the message
                                    // rather than only mark the record as sent.
                                    service.Execute(sendEmailreq);
                                }
                                catch (System.Exception ex)
                                {
                                    // Wraps the send failure and keeps the inner exception, so its
                                    // stack and message survive; the outer catch then wraps it
                                    // once more.
                                    throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", ex.Message), ex);
                                }

                            }//bool
                        }//task check
                        // The fax branch uses the same configuration lookup and time handling as
                        // the task branch. Recipients come from the fax's activity parties, and
                        // the owner's entity type is not checked.
                        if (entity.LogicalName == "fax")
                        {
                            Guid activityId = entity.Id;

                            // Retrieving the stored fax ensures scheduledstart, scheduledend and
                            // ownerid are read from the saved record rather than from whatever the
                            // Target carried.
                            Entity emailfax = service.Retrieve("fax", activityId, new ColumnSet(new string[] { "activityid", "subject", "scheduledstart", "scheduledend", "ownerid" }));

                            DateTime startdate = new DateTime();
                            DateTime enddate = new DateTime();
                            string subject = "";
                            Guid ownerid = new Guid();
                            // The same configuration row is read, but through its fax-specific
                            // flag and minutes columns, so each activity type can be switched on
                            // and timed on its own.
                            QueryExpression configurationquery = new QueryExpression()
                            {
                                Distinct = false,
                                EntityName = "aoc_calendarconfiguration",

                                ColumnSet = new ColumnSet(new string[] {
                                        "aoc_isemail_reminder_fax","aoc_email_notification_minutes_fax"}),

                            };
                            Boolean emailreminder_bool = false;
                            int notificationminutes = 0;
                            DataCollection<Entity> configurationcollection = service.RetrieveMultiple(configurationquery).Entities;
                            if (configurationcollection.Count > 0)
                            {
                                // As in the task branch, the flag must print as True or False and
                                // the minutes as a whole number, or a FormatException reaches the
                                // outer catch.
                                emailreminder_bool = Boolean.Parse(configurationcollection[0].Attributes["aoc_isemail_reminder_fax"].ToString());
                                notificationminutes = Int32.Parse(configurationcollection[0].Attributes["aoc_email_notification_minutes_fax"].ToString());
                            }

                            // There is no owner type test here, so a fax owned by a team still
                            // proceeds, and its resource name is taken from the fallback below.
                            if (emailreminder_bool == true && emailfax.Contains("scheduledstart") && emailfax.Contains("scheduledend"))
                            {

                                if (emailfax != null)
                                {
                                    subject = emailfax.GetAttributeValue<string>("subject");
                                    // This Kind Utc copy of the start is the base for the send
                                    // time, while the Local-kind copies parsed just after are only
                                    // used for display.
                                    startdate = DateTime.Parse(emailfax.Attributes["scheduledstart"].ToString(), null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                                    enddate = DateTime.Parse(emailfax.Attributes["scheduledend"].ToString());
                                    ownerid = ((EntityReference)emailfax.Attributes["ownerid"]).Id;
                                }
                                DateTime scheduledstart = new DateTime();
                                DateTime scheduledend = new DateTime();

                                scheduledstart = DateTime.Parse(emailfax.Attributes["scheduledstart"].ToString(), null, DateTimeStyles.AssumeUniversal);
                                scheduledend = DateTime.Parse(emailfax.Attributes["scheduledend"].ToString(), null, DateTimeStyles.AssumeUniversal);


                                // The calling user's time zone applies to both displayed dates,
                                // the same as in every other branch.
                                int? usertimezone = RetrieveCurrentUsersSettings(service);
                                var localTime = RetrieveLocalTimeFromUTCTime(scheduledstart, usertimezone, service);
                                var localTime2 = RetrieveLocalTimeFromUTCTime(scheduledend, usertimezone, service);
                                QueryExpression queryUser = new QueryExpression()
                                {
                                    Distinct = true,
                                    EntityName = "systemuser",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "fullname"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("systemuserid", ConditionOperator.Equal, ownerid)

                                                }
                                            }
                                        }
                                    }

                                };
                                DataCollection<Entity> userCollection = service.RetrieveMultiple(queryUser).Entities;
                                // When no systemuser matches the owner id, as with a team owner,
                                // the name comes from the ownerid reference's Name. If that Name
                                // is null the Resource cell ends up empty, because concatenating
                                // null adds nothing.
                                string resource = userCollection.Count > 0 ? userCollection[0].Attributes["fullname"].ToString() : ((EntityReference)emailfax.Attributes["ownerid"]).Name;

                                queryUser = new QueryExpression()
                                {
                                    Distinct = true,
                                    EntityName = "systemuser",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "fullname"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("systemuserid", ConditionOperator.Equal, context.UserId)

                                                }
                                            }
                                        }
                                    }

                                };
                                DataCollection<Entity> userCollection2 = service.RetrieveMultiple(queryUser).Entities;
                                // The notifier lookup has no fallback, so a calling user without a
                                // systemuser row stops the branch through the outer catch.
                                string notifier = userCollection2[0].Attributes["fullname"].ToString();






                                // Fetches every party row linked to the fax. With Distinct set to
                                // false, a party listed under two roles yields two rows and can be
                                // addressed twice.
                                QueryExpression queryactivityparty = new QueryExpression()
                                {
                                    Distinct = false,
                                    EntityName = "activityparty",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "activityid","participationtypemask","partyid"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("activityid", ConditionOperator.Equal, activityId)

                                                }
                                            }
                                        }
                                    }

                                };


                                // The branch makes two passes over the same rows. The first counts
                                // parties with mask 1 or 2 so the recipients array can be sized
                                // exactly, and the second fills it in the same order; both passes
                                // must use the same test or slots stay empty or overflow.
                                int count = 0;
                                DataCollection<Entity> activitypartyCollection = service.RetrieveMultiple(queryactivityparty).Entities;
                                if (activitypartyCollection.Count > 0)
                                {
                                    for (int j = 0; j < activitypartyCollection.Count; j++)
                                    {
                                        // Every row must carry participationtypemask and partyid,
                                        // or the indexer throws and the reminder is abandoned. For
                                        // example, masks 1, 2, 2 and 4 give a count of 3.
                                        int participationtypemask = ((OptionSetValue)activitypartyCollection[j].Attributes["participationtypemask"]).Value;
                                        if (participationtypemask == 1 || participationtypemask == 2) //sender = 1 , to = 2
                                        {
                                            count++;
                                        }
                                    }
                                }


                                // When no party has mask 1 or 2, nothing is built, created or sent
                                // for this fax.
                                if (count > 0)
                                {
                                    Entity[] partys = new Entity[count];
                                    if (activitypartyCollection.Count > 0)
                                    {
                                        // i advances only on matching rows, so after the loop it
                                        // equals count and every slot of partys is filled.
                                        int i = 0;
                                        Guid activityid = new Guid();
                                        Guid partyid = new Guid();
                                        int participationtypemask = 0;
                                        for (int j = 0; j < activitypartyCollection.Count; j++)
                                        {

                                            participationtypemask = ((OptionSetValue)activitypartyCollection[j].Attributes["participationtypemask"]).Value;
                                            activityid = ((EntityReference)activitypartyCollection[j].Attributes["activityid"]).Id;
                                            partyid = ((EntityReference)activitypartyCollection[j].Attributes["partyid"]).Id;

                                            if (participationtypemask == 1 || participationtypemask == 2) //sender = 1 , to = 2
                                            {
                                                Entity party = new Entity("activityparty");
                                                // The original partyid reference is copied as is, so
                                                // each recipient keeps whatever entity type the
                                                // party row pointed to.
                                                party["partyid"] = activitypartyCollection[j].Attributes["partyid"];
                                                partys[i] = party;
                                                i++;
                                            }
                                        }
                                    }

                                    // The sender is always the calling user, independent of who
                                    // sent or owns the fax.
                                    Entity[] partys2 = { new Entity("activityparty") };
                                    partys2[0]["partyid"] = new EntityReference("systemuser", context.UserId);


                                    string table = "";
                                    table = "<table style='width:auto; min-width:30%; max-width:60%; border-collapse: collapse; border:1px solid #ececec;'>";
                                    // The Event Type cell is fixed text per branch, so the fax
                                    // table reads Fax.
                                    table = table + "<tbody><tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Event Type </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>Fax</td>";
                                    table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Event </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + System.Net.WebUtility.HtmlEncode(subject) + "</td></tr>";

                                    table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Start Date </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + localTime + "</td></tr>";
                                    table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>End Date </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + localTime2 + "</td></tr>";
                                    table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Resource </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + System.Net.WebUtility.HtmlEncode(resource) + "</td></tr>";
                                    table = table + "</tbody></table>";



                                    // The lead-time arithmetic matches the task branch: 10 minutes
                                    // before a 09:00 UTC start gives a send time of 08:50 UTC.
                                    notificationminutes = notificationminutes * -1;
                                    startdate = startdate.AddMinutes(notificationminutes);
                                    startdate = TimeZoneInfo.ConvertTimeToUtc(startdate);
                                    Entity email = new Entity("email");
                                    email.LogicalName = "email";
                                    email["subject"] = "Reminder for Fax : " + subject;
                                    // The greeting carries no name because the mail can go to
                                    // several parties; only the notifier's name appears at the
                                    // end.
                                    email["description"] = "<h3>Hi, </h3><br/>This email is sent to remind you about your event.<br/><br/>" + table + "<br/><br/>Best Regards,<br/>" + System.Net.WebUtility.HtmlEncode(notifier);
                                    email["scheduledstart"] = startdate;
                                    email["delayedemailsendtime"] = startdate;
                                    // partys includes the party with mask 1 as well as those with
                                    // mask 2, so the fax's sender also receives the reminder.
                                    email["to"] = partys;
                                    email["actualdurationminutes"] = 1;
                                    email["from"] = partys2;
                                    email["actualdurationminutes"] = 1;



                                    // The email is created only after parties and texts are ready,
                                    // so a failure in any earlier step leaves no email record
                                    // behind.
                                    Guid emailID = service.Create(email);

                                    try
                                    {
                                        // Use the SendEmail message to send an e-mail message.

                                        SendEmailRequest sendEmailreq = new SendEmailRequest
                                        {
                                            EmailId = emailID,
                                            IssueSend = true,
                                            TrackingToken = ""
                                        };

                                        // The send runs right after creation in the same call,
                                        // with delayedemailsendtime carrying the computed reminder
                                        // time.
                                        service.Execute(sendEmailreq);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", ex.Message), ex);
                                    }
                                }//count
                            }//bool
                        }


                        // The phone call branch follows the fax branch, except that the recipients
                        // array is built and filled before the count check. When count is 0 it has
                        // length zero and the code under the check is skipped.
                        if (entity.LogicalName == "phonecall")
                        {
                            Guid activityId = entity.Id;

                            // The stored phone call supplies subject, scheduled dates and owner;
                            // the Target is used only for its Id.
                            Entity emailphonecall = service.Retrieve("phonecall", activityId, new ColumnSet(new string[] { "activityid", "subject", "scheduledstart", "scheduledend", "ownerid" }));

                            DateTime startdate = new DateTime();
                            DateTime enddate = new DateTime();
                            string subject = "";
                            Guid ownerid = new Guid();
                            // Reads the phone-call-specific flag and minutes columns from the
                            // first configuration row.
                            QueryExpression configurationquery = new QueryExpression()
                            {
                                Distinct = false,
                                EntityName = "aoc_calendarconfiguration",

                                ColumnSet = new ColumnSet(new string[] {
                                        "aoc_isemail_reminder_phonecall","aoc_email_notification_minutes_phonecall"}),

                            };
                            Boolean emailreminder_bool = false;
                            int notificationminutes = 0;
                            DataCollection<Entity> configurationcollection = service.RetrieveMultiple(configurationquery).Entities;
                            if (configurationcollection.Count > 0)
                            {
                                emailreminder_bool = Boolean.Parse(configurationcollection[0].Attributes["aoc_isemail_reminder_phonecall"].ToString());
                                notificationminutes = Int32.Parse(configurationcollection[0].Attributes["aoc_email_notification_minutes_phonecall"].ToString());
                            }

                            // No owner type test applies here either, so the name fallback below
                            // is what handles non-user owners.
                            if (emailreminder_bool == true && emailphonecall.Contains("scheduledstart") && emailphonecall.Contains("scheduledend"))
                            {

                                if (emailphonecall != null)
                                {
                                    subject = emailphonecall.GetAttributeValue<string>("subject");
                                    // Parsing with AdjustToUniversal gives the Kind Utc start that
                                    // later becomes the send time.
                                    startdate = DateTime.Parse(emailphonecall.Attributes["scheduledstart"].ToString(), null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                                    enddate = DateTime.Parse(emailphonecall.Attributes["scheduledend"].ToString());
                                    ownerid = ((EntityReference)emailphonecall.Attributes["ownerid"]).Id;
                                }
                                DateTime scheduledstart = new DateTime();
                                DateTime scheduledend = new DateTime();

                                scheduledstart = DateTime.Parse(emailphonecall.Attributes["scheduledstart"].ToString(), null, DateTimeStyles.AssumeUniversal);
                                scheduledend = DateTime.Parse(emailphonecall.Attributes["scheduledend"].ToString(), null, DateTimeStyles.AssumeUniversal);


                                // Start and end are shown in the calling user's time zone, which
                                // costs one settings query and two conversion requests.
                                int? usertimezone = RetrieveCurrentUsersSettings(service);
                                var localTime = RetrieveLocalTimeFromUTCTime(scheduledstart, usertimezone, service);
                                var localTime2 = RetrieveLocalTimeFromUTCTime(scheduledend, usertimezone, service);
                                QueryExpression queryUser = new QueryExpression()
                                {
                                    Distinct = true,
                                    EntityName = "systemuser",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "fullname"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("systemuserid", ConditionOperator.Equal, ownerid)

                                                }
                                            }
                                        }
                                    }

                                };
                                DataCollection<Entity> userCollection = service.RetrieveMultiple(queryUser).Entities;
                                // Falls back to the owner reference's Name when no systemuser row
                                // matches, as in the fax branch.
                                string resource = userCollection.Count > 0 ? userCollection[0].Attributes["fullname"].ToString() : ((EntityReference)emailphonecall.Attributes["ownerid"]).Name;

                                queryUser = new QueryExpression()
                                {
                                    Distinct = true,
                                    EntityName = "systemuser",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "fullname"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("systemuserid", ConditionOperator.Equal, context.UserId)

                                                }
                                            }
                                        }
                                    }

                                };
                                DataCollection<Entity> userCollection2 = service.RetrieveMultiple(queryUser).Entities;
                                string notifier = userCollection2[0].Attributes["fullname"].ToString();






                                // Reads all party rows of this phone call; each row found adds to
                                // the count if its mask is 1 or 2.
                                QueryExpression queryactivityparty = new QueryExpression()
                                {
                                    Distinct = false,
                                    EntityName = "activityparty",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "activityid","participationtypemask","partyid"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("activityid", ConditionOperator.Equal, activityId)

                                                }
                                            }
                                        }
                                    }

                                };


                                // The counting pass fixes the array size; the fill pass below must
                                // accept exactly the same masks.
                                int count = 0;
                                DataCollection<Entity> activitypartyCollection = service.RetrieveMultiple(queryactivityparty).Entities;
                                if (activitypartyCollection.Count > 0)
                                {
                                    for (int j = 0; j < activitypartyCollection.Count; j++)
                                    {
                                        int participationtypemask = ((OptionSetValue)activitypartyCollection[j].Attributes["participationtypemask"]).Value;
                                        if (participationtypemask == 1 || participationtypemask == 2) //sender = 1 , to = 2
                                        {
                                            count++;
                                        }
                                    }
                                }
                                // Sized from count, so with masks 1, 2 and 5 the array has two
                                // slots, filled in row order.
                                Entity[] partys = new Entity[count];

                                if (activitypartyCollection.Count > 0)
                                {
                                    int i = 0;
                                    Guid activityid = new Guid();
                                    Guid partyid = new Guid();
                                    int participationtypemask = 0;
                                    for (int j = 0; j < activitypartyCollection.Count; j++)
                                    {

                                        participationtypemask = ((OptionSetValue)activitypartyCollection[j].Attributes["participationtypemask"]).Value;
                                        activityid = ((EntityReference)activitypartyCollection[j].Attributes["activityid"]).Id;
                                        partyid = ((EntityReference)activitypartyCollection[j].Attributes["partyid"]).Id;

                                        if (participationtypemask == 1 || participationtypemask == 2) //sender = 1 , to = 2
                                        {
                                            Entity party = new Entity("activityparty");
                                            // The copied EntityReference keeps the party's
                                            // original entity type and id, so the party gets the
                                            // mail as the row recorded it.
                                            party["partyid"] = activitypartyCollection[j].Attributes["partyid"];
                                            partys[i] = party;
                                            i++;
                                        }
                                    }
                                }


                                // With no qualifying party nothing is created, even though the
                                // empty array was already built above.
                                if (count > 0)
                                {
                                    Entity[] partys2 = { new Entity("activityparty") };
                                    partys2[0]["partyid"] = new EntityReference("systemuser", context.UserId);


                                    string table = "";
                                    table = "<table style='width:auto; min-width:30%; max-width:60%; border-collapse: collapse; border:1px solid #ececec;'>";
                                    // The Event Type cell reads Phone Call, while the subject
                                    // below uses PhoneCall without a space.
                                    table = table + "<tbody><tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Event Type </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>Phone Call</td>";
                                    table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Event </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + System.Net.WebUtility.HtmlEncode(subject) + "</td></tr>";

                                    table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Start Date </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + localTime + "</td></tr>";
                                    table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>End Date </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + localTime2 + "</td></tr>";
                                    table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Resource </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + System.Net.WebUtility.HtmlEncode(resource) + "</td></tr>";
                                    table = table + "</tbody></table>";



                                    // A lead time of 0 leaves the send time at the scheduled
                                    // start; a negative configured value moves it after the start.
                                    notificationminutes = notificationminutes * -1;
                                    startdate = startdate.AddMinutes(notificationminutes);
                                    startdate = TimeZoneInfo.ConvertTimeToUtc(startdate);
                                    Entity email = new Entity("email");
                                    email.LogicalName = "email";
                                    email["subject"] = "Reminder for PhoneCall : " + subject;
                                    // The greeting carries no name, because recipients are every
                                    // party with mask 1 or 2 and not one person.
                                    email["description"] = "<h3>Hi,</h3><br/>This email is sent to remind you about your event.<br/><br/>" + table + "<br/><br/>Best Regards,<br/>" + System.Net.WebUtility.HtmlEncode(notifier);
                                    email["scheduledstart"] = startdate;
                                    email["delayedemailsendtime"] = startdate;
                                    email["to"] = partys;
                                    email["actualdurationminutes"] = 1;
                                    email["from"] = partys2;



                                    // The new email's id links the create step to the
                                    // SendEmailRequest that follows.
                                    Guid emailID = service.Create(email);

                                    try
                                    {
                                        // Use the SendEmail message to send an e-mail message.

                                        SendEmailRequest sendEmailreq = new SendEmailRequest
                                        {
                                            EmailId = emailID,
                                            IssueSend = true,
                                            TrackingToken = ""
                                        };

                                        // A failure here is wrapped twice, once by the inner catch
                                        // and again by the outer one.
                                        service.Execute(sendEmailreq);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", ex.Message), ex);
                                    }
                                }//count

                            }//bool
                        }

                        // The email branch sends reminders for email activities. Its counting and
                        // fill passes accept masks 1, 2 and 3, one more mask than the fax, phone
                        // call and letter branches.
                        if (entity.LogicalName == "email")
                        {
                            Guid activityId = entity.Id;

                            // Only the five listed columns are read; parties come from a separate
                            // activityparty query further down.
                            Entity emailemail = service.Retrieve("email", activityId, new ColumnSet(new string[] { "activityid", "subject", "scheduledstart", "scheduledend", "ownerid" }));

                            DateTime startdate = new DateTime();
                            DateTime enddate = new DateTime();
                            string subject = "";
                            Guid ownerid = new Guid();
                            // Uses the email-specific flag and minutes columns of the
                            // configuration row.
                            QueryExpression configurationquery = new QueryExpression()
                            {
                                Distinct = false,
                                EntityName = "aoc_calendarconfiguration",

                                ColumnSet = new ColumnSet(new string[] {
                                        "aoc_isemail_reminder_email","aoc_email_notification_minutes_email"}),

                            };
                            Boolean emailreminder_bool = false;
                            int notificationminutes = 0;
                            DataCollection<Entity> configurationcollection = service.RetrieveMultiple(configurationquery).Entities;
                            if (configurationcollection.Count > 0)
                            {
                                emailreminder_bool = Boolean.Parse(configurationcollection[0].Attributes["aoc_isemail_reminder_email"].ToString());
                                notificationminutes = Int32.Parse(configurationcollection[0].Attributes["aoc_email_notification_minutes_email"].ToString());
                            }

                            // The same enable-and-dates test as the fax branch, with no check on
                            // the owner's entity type.
                            if (emailreminder_bool == true && emailemail.Contains("scheduledstart") && emailemail.Contains("scheduledend"))
                            {

                                if (emailemail != null)
                                {
                                    subject = emailemail.GetAttributeValue<string>("subject");
                                    // This Kind Utc start is the one shifted by the lead time for
                                    // the send.
                                    startdate = DateTime.Parse(emailemail.Attributes["scheduledstart"].ToString(), null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                                    enddate = DateTime.Parse(emailemail.Attributes["scheduledend"].ToString());
                                    ownerid = ((EntityReference)emailemail.Attributes["ownerid"]).Id;
                                }
                                DateTime scheduledstart = new DateTime();
                                DateTime scheduledend = new DateTime();

                                scheduledstart = DateTime.Parse(emailemail.Attributes["scheduledstart"].ToString(), null, DateTimeStyles.AssumeUniversal);
                                scheduledend = DateTime.Parse(emailemail.Attributes["scheduledend"].ToString(), null, DateTimeStyles.AssumeUniversal);


                                // The same time zone lookup as the other branches; the result is
                                // not cached, so each run queries usersettings again.
                                int? usertimezone = RetrieveCurrentUsersSettings(service);
                                var localTime = RetrieveLocalTimeFromUTCTime(scheduledstart, usertimezone, service);
                                var localTime2 = RetrieveLocalTimeFromUTCTime(scheduledend, usertimezone, service);
                                QueryExpression queryUser = new QueryExpression()
                                {
                                    Distinct = true,
                                    EntityName = "systemuser",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "fullname"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("systemuserid", ConditionOperator.Equal, ownerid)

                                                }
                                            }
                                        }
                                    }

                                };
                                DataCollection<Entity> userCollection = service.RetrieveMultiple(queryUser).Entities;
                                // When no user matches the owner id, the name falls back to the
                                // ownerid reference's Name.
                                string resource = userCollection.Count > 0 ? userCollection[0].Attributes["fullname"].ToString() : ((EntityReference)emailemail.Attributes["ownerid"]).Name;

                                queryUser = new QueryExpression()
                                {
                                    Distinct = true,
                                    EntityName = "systemuser",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "fullname"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("systemuserid", ConditionOperator.Equal, context.UserId)

                                                }
                                            }
                                        }
                                    }

                                };
                                DataCollection<Entity> userCollection2 = service.RetrieveMultiple(queryUser).Entities;
                                string notifier = userCollection2[0].Attributes["fullname"].ToString();






                                // Fetches all party rows of the email activity, one per party and
                                // role.
                                QueryExpression queryactivityparty = new QueryExpression()
                                {
                                    Distinct = false,
                                    EntityName = "activityparty",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "activityid","participationtypemask","partyid"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("activityid", ConditionOperator.Equal, activityId)

                                                }
                                            }
                                        }
                                    }

                                };


                                int count = 0;
                                DataCollection<Entity> activitypartyCollection = service.RetrieveMultiple(queryactivityparty).Entities;
                                if (activitypartyCollection.Count > 0)
                                {
                                    for (int j = 0; j < activitypartyCollection.Count; j++)
                                    {
                                        int participationtypemask = ((OptionSetValue)activitypartyCollection[j].Attributes["participationtypemask"]).Value;
                                        // The switch counts masks 1, 2 and 3 and ignores every
                                        // other value. For example, masks 1, 2, 3 and 4 give a
                                        // count of 3.
                                        switch (participationtypemask)
                                        {
                                            case 1:
                                            case 2:
                                            case 3:
                                                count++;
                                                break;
                                        }
                                    }
                                }
                                // The array gets exactly count slots; the fill loop's identical
                                // case list keeps i in step with it.
                                Entity[] partys = new Entity[count];
                                if (activitypartyCollection.Count > 0)
                                {
                                    int i = 0;
                                    Guid activityid = new Guid();
                                    Guid partyid = new Guid();
                                    int participationtypemask = 0;
                                    for (int j = 0; j < activitypartyCollection.Count; j++)
                                    {

                                        participationtypemask = ((OptionSetValue)activitypartyCollection[j].Attributes["participationtypemask"]).Value;
                                        activityid = ((EntityReference)activitypartyCollection[j].Attributes["activityid"]).Id;
                                        partyid = ((EntityReference)activitypartyCollection[j].Attributes["partyid"]).Id;

                                        // The case list must match the counting switch above, or
                                        // partys[i] runs past the end or leaves null slots.
                                        switch (participationtypemask)
                                        {
                                            case 1:
                                            case 2:
                                            case 3:
                                                Entity party = new Entity("activityparty");
                                                party["partyid"] = activitypartyCollection[j].Attributes["partyid"];
                                                partys[i] = party;
                                                i++;
                                                break;
                                        }
                                    }
                                }


                                // Nothing is sent when the email activity has no party with mask
                                // 1, 2 or 3.
                                if (count > 0)
                                {
                                    Entity[] partys2 = { new Entity("activityparty") };
                                    partys2[0]["partyid"] = new EntityReference("systemuser", context.UserId);


                                    string table = "";
                                    table = "<table style='width:auto; min-width:30%; max-width:60%; border-collapse: collapse; border:1px solid #ececec;'>";
                                    table = table + "<tbody><tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Event Type </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>Email</td>";
                                    table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Event </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + System.Net.WebUtility.HtmlEncode(subject) + "</td></tr>";

                                    table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Start Date </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + localTime + "</td></tr>";
                                    table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>End Date </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + localTime2 + "</td></tr>";
                                    table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Resource </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + System.Net.WebUtility.HtmlEncode(resource) + "</td></tr>";
                                    table = table + "</tbody></table>";



                                    notificationminutes = notificationminutes * -1;
                                    startdate = startdate.AddMinutes(notificationminutes);
                                    startdate = TimeZoneInfo.ConvertTimeToUtc(startdate);
                                    Entity email = new Entity("email");
                                    email.LogicalName = "email";
                                    email["subject"] = "Reminder for Email : " + subject;
                                    // The greeting uses the owner's full name even though the mail
                                    // goes to every counted party.
                                    email["description"] = "<h3>Hi " + System.Net.WebUtility.HtmlEncode(resource) + ", </h3><br/>This email is sent to remind you about your event.<br/><br/>" + table + "<br/><br/>Best Regards,<br/>" + System.Net.WebUtility.HtmlEncode(notifier);
                                    email["scheduledstart"] = startdate;
                                    email["delayedemailsendtime"] = startdate;
                                    email["to"] = partys;
                                    email["actualdurationminutes"] = 1;
                                    email["from"] = partys2;



                                    // The new email record is what SendEmailRequest sends, so it
                                    // must be created first.
                                    Guid emailID = service.Create(email);

                                    try
                                    {
                                        // Use the SendEmail message to send an e-mail message.

                                        SendEmailRequest sendEmailreq = new SendEmailRequest
                                        {
                                            EmailId = emailID,
                                            IssueSend = true,
                                            TrackingToken = ""
                                        };

                                        service.Execute(sendEmailreq);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", ex.Message), ex);
                                    }
                                }//count
                            }//bool
                        }




                        // The letter branch follows the fax branch: parties with mask 1 or 2
                        // receive the reminder and there is no owner type check.
                        if (entity.LogicalName == "letter")
                        {
                            Guid activityId = entity.Id;

                            // Re-reads the stored letter so the dates and owner come from the
                            // saved record.
                            Entity emailletter = service.Retrieve("letter", activityId, new ColumnSet(new string[] { "activityid", "subject", "scheduledstart", "scheduledend", "ownerid" }));

                            DateTime startdate = new DateTime();
                            DateTime enddate = new DateTime();
                            string subject = "";
                            Guid ownerid = new Guid();
                            // Uses the letter-specific flag and minutes columns.
                            QueryExpression configurationquery = new QueryExpression()
                            {
                                Distinct = false,
                                EntityName = "aoc_calendarconfiguration",

                                ColumnSet = new ColumnSet(new string[] {
                                        "aoc_isemail_reminder_letter","aoc_email_notification_minutes_letter"}),

                            };
                            Boolean emailreminder_bool = false;
                            int notificationminutes = 0;
                            DataCollection<Entity> configurationcollection = service.RetrieveMultiple(configurationquery).Entities;
                            if (configurationcollection.Count > 0)
                            {
                                emailreminder_bool = Boolean.Parse(configurationcollection[0].Attributes["aoc_isemail_reminder_letter"].ToString());
                                notificationminutes = Int32.Parse(configurationcollection[0].Attributes["aoc_email_notification_minutes_letter"].ToString());
                            }

                            // Both scheduled dates must be present on the letter, and the letter
                            // flag must be true.
                            if (emailreminder_bool == true && emailletter.Contains("scheduledstart") && emailletter.Contains("scheduledend"))
                            {

                                if (emailletter != null)
                                {
                                    subject = emailletter.GetAttributeValue<string>("subject");
                                    // The Kind Utc start is the base for the send time after the
                                    // lead time is subtracted.
                                    startdate = DateTime.Parse(emailletter.Attributes["scheduledstart"].ToString(), null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                                    enddate = DateTime.Parse(emailletter.Attributes["scheduledend"].ToString());
                                    ownerid = ((EntityReference)emailletter.Attributes["ownerid"]).Id;
                                }
                                DateTime scheduledstart = new DateTime();
                                DateTime scheduledend = new DateTime();

                                scheduledstart = DateTime.Parse(emailletter.Attributes["scheduledstart"].ToString(), null, DateTimeStyles.AssumeUniversal);
                                scheduledend = DateTime.Parse(emailletter.Attributes["scheduledend"].ToString(), null, DateTimeStyles.AssumeUniversal);


                                // Start and end are converted for display using the calling user's
                                // zone.
                                int? usertimezone = RetrieveCurrentUsersSettings(service);
                                var localTime = RetrieveLocalTimeFromUTCTime(scheduledstart, usertimezone, service);
                                var localTime2 = RetrieveLocalTimeFromUTCTime(scheduledend, usertimezone, service);
                                QueryExpression queryUser = new QueryExpression()
                                {
                                    Distinct = true,
                                    EntityName = "systemuser",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "fullname"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("systemuserid", ConditionOperator.Equal, ownerid)

                                                }
                                            }
                                        }
                                    }

                                };
                                DataCollection<Entity> userCollection = service.RetrieveMultiple(queryUser).Entities;
                                // Falls back to the owner reference's Name when the owner id has
                                // no systemuser row.
                                string resource = userCollection.Count > 0 ? userCollection[0].Attributes["fullname"].ToString() : ((EntityReference)emailletter.Attributes["ownerid"]).Name;

                                queryUser = new QueryExpression()
                                {
                                    Distinct = true,
                                    EntityName = "systemuser",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "fullname"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("systemuserid", ConditionOperator.Equal, context.UserId)

                                                }
                                            }
                                        }
                                    }

                                };
                                DataCollection<Entity> userCollection2 = service.RetrieveMultiple(queryUser).Entities;
                                string notifier = userCollection2[0].Attributes["fullname"].ToString();


                                // Reads every party row linked to the letter for the two-pass
                                // recipient build.
                                QueryExpression queryactivityparty = new QueryExpression()
                                {
                                    Distinct = false,
                                    EntityName = "activityparty",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "activityid","participationtypemask","partyid"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("activityid", ConditionOperator.Equal, activityId)

                                                }
                                            }
                                        }
                                    }

                                };


                                int count = 0;
                                DataCollection<Entity> activitypartyCollection = service.RetrieveMultiple(queryactivityparty).Entities;
                                if (activitypartyCollection.Count > 0)
                                {
                                    for (int j = 0; j < activitypartyCollection.Count; j++)
                                    {
                                        int participationtypemask = ((OptionSetValue)activitypartyCollection[j].Attributes["participationtypemask"]).Value;
                                        // Counts only masks 1 and 2, so a letter whose parties all
                                        // hold other masks gets no reminder.
                                        if (participationtypemask == 1 || participationtypemask == 2) //sender = 1 , to = 2
                                        {
                                            count++;
                                        }
                                    }
                                }
                                // The array is sized from the count above and filled in row order
                                // below.
                                Entity[] partys = new Entity[count];

                                if (activitypartyCollection.Count > 0)
                                {
                                    int i = 0;
                                    Guid activityid = new Guid();
                                    Guid partyid = new Guid();
                                    int participationtypemask = 0;
                                    for (int j = 0; j < activitypartyCollection.Count; j++)
                                    {

                                        participationtypemask = ((OptionSetValue)activitypartyCollection[j].Attributes["participationtypemask"]).Value;
                                        activityid = ((EntityReference)activitypartyCollection[j].Attributes["activityid"]).Id;
                                        partyid = ((EntityReference)activitypartyCollection[j].Attributes["partyid"]).Id;

                                        // The same mask test as the counting pass keeps every slot
                                        // filled.
                                        if (participationtypemask == 1 || participationtypemask == 2) //sender = 1 , to = 2
                                        {
                                            Entity party = new Entity("activityparty");
                                            party["partyid"] = activitypartyCollection[j].Attributes["partyid"];
                                            partys[i] = party;
                                            i++;
                                        }
                                    }
                                }


                                // Gating on count means a letter without sender or To parties
                                // creates no email.
                                if (count > 0)
                                {
                                    Entity[] partys2 = { new Entity("activityparty") };
                                    partys2[0]["partyid"] = new EntityReference("systemuser", context.UserId);


                                    string table = "";
                                    table = "<table style='width:auto; min-width:30%; max-width:60%; border-collapse: collapse; border:1px solid #ececec;'>";
                                    table = table + "<tbody><tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Event Type </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>Letter</td>";
                                    table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Event </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + System.Net.WebUtility.HtmlEncode(subject) + "</td></tr>";

                                    table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Start Date </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + localTime + "</td></tr>";
                                    table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>End Date </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + localTime2 + "</td></tr>";
                                    table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Resource </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + System.Net.WebUtility.HtmlEncode(resource) + "</td></tr>";
                                    table = table + "</tbody></table>";



                                    // The lead-time arithmetic matches the other branches: 60
                                    // minutes before 12:00 UTC gives 11:00 UTC.
                                    notificationminutes = notificationminutes * -1;
                                    startdate = startdate.AddMinutes(notificationminutes);
                                    startdate = TimeZoneInfo.ConvertTimeToUtc(startdate);
                                    Entity email = new Entity("email");
                                    email.LogicalName = "email";
                                    // The subject prefix names the letter type, with the letter's
                                    // own subject appended unencoded.
                                    email["subject"] = "Reminder for Letter : " + subject;
                                    email["description"] = "<h3>Hi,</h3><br/>This email is sent to remind you about your event.<br/><br/>" + table + "<br/><br/>Best Regards,<br/>" + System.Net.WebUtility.HtmlEncode(notifier);
                                    email["scheduledstart"] = startdate;
                                    email["delayedemailsendtime"] = startdate;
                                    email["to"] = partys;
                                    email["actualdurationminutes"] = 1;
                                    email["from"] = partys2;



                                    // Creates the email with the computed send time before
                                    // requesting the send.
                                    Guid emailID = service.Create(email);

                                    try
                                    {
                                        // Use the SendEmail message to send an e-mail message.

                                        SendEmailRequest sendEmailreq = new SendEmailRequest
                                        {
                                            EmailId = emailID,
                                            IssueSend = true,
                                            TrackingToken = ""
                                        };

                                        service.Execute(sendEmailreq);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", ex.Message), ex);
                                    }
                                }//count
                            }//bool
                        }



                        // The service appointment branch works like the task branch: the owner
                        // alone is the recipient, and the owner must be a systemuser.
                        if (entity.LogicalName == "serviceappointment")
                        {
                            Guid activityId = entity.Id;

                            // Re-reads the stored service appointment for subject, dates and
                            // owner.
                            Entity emailserviceappointment = service.Retrieve("serviceappointment", activityId, new ColumnSet(new string[] { "activityid", "subject", "scheduledstart", "scheduledend", "ownerid" }));

                            DateTime startdate = new DateTime();
                            DateTime enddate = new DateTime();
                            string subject = "";
                            Guid ownerid = new Guid();
                            // The flag and minutes column names end in different suffixes,
                            // serviceactivity and serviceact; both must match the configuration
                            // entity's schema names exactly.
                            QueryExpression configurationquery = new QueryExpression()
                            {
                                Distinct = false,
                                EntityName = "aoc_calendarconfiguration",

                                ColumnSet = new ColumnSet(new string[] {
                                        "aoc_isemail_reminder_serviceactivity","aoc_email_notification_minutes_serviceact"}),

                            };
                            Boolean emailreminder_bool = false;
                            int notificationminutes = 0;
                            DataCollection<Entity> configurationcollection = service.RetrieveMultiple(configurationquery).Entities;
                            if (configurationcollection.Count > 0)
                            {
                                emailreminder_bool = Boolean.Parse(configurationcollection[0].Attributes["aoc_isemail_reminder_serviceactivity"].ToString());
                                notificationminutes = Int32.Parse(configurationcollection[0].Attributes["aoc_email_notification_minutes_serviceact"].ToString());
                            }

                            // A service appointment owned by anything other than a systemuser is
                            // skipped, and so are records missing either scheduled date.
                            if (emailreminder_bool == true && emailserviceappointment.Contains("scheduledstart") && emailserviceappointment.Contains("scheduledend") && ((EntityReference)emailserviceappointment.Attributes["ownerid"]).LogicalName == "systemuser")
                            {

                                if (emailserviceappointment != null)
                                {
                                    subject = emailserviceappointment.GetAttributeValue<string>("subject");
                                    // The Kind Utc start becomes the send time once the lead time
                                    // is applied.
                                    startdate = DateTime.Parse(emailserviceappointment.Attributes["scheduledstart"].ToString(), null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                                    enddate = DateTime.Parse(emailserviceappointment.Attributes["scheduledend"].ToString());
                                    ownerid = ((EntityReference)emailserviceappointment.Attributes["ownerid"]).Id;
                                }
                                DateTime scheduledstart = new DateTime();
                                DateTime scheduledend = new DateTime();

                                scheduledstart = DateTime.Parse(emailserviceappointment.Attributes["scheduledstart"].ToString(), null, DateTimeStyles.AssumeUniversal);
                                scheduledend = DateTime.Parse(emailserviceappointment.Attributes["scheduledend"].ToString(), null, DateTimeStyles.AssumeUniversal);


                                // Dates are displayed in the calling user's time zone.
                                int? usertimezone = RetrieveCurrentUsersSettings(service);
                                var localTime = RetrieveLocalTimeFromUTCTime(scheduledstart, usertimezone, service);
                                var localTime2 = RetrieveLocalTimeFromUTCTime(scheduledend, usertimezone, service);
                                QueryExpression queryUser = new QueryExpression()
                                {
                                    Distinct = true,
                                    EntityName = "systemuser",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "fullname"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("systemuserid", ConditionOperator.Equal, ownerid)

                                                }
                                            }
                                        }
                                    }

                                };
                                DataCollection<Entity> userCollection = service.RetrieveMultiple(queryUser).Entities;
                                // There is no fallback here, so a missing owner row or fullname
                                // throws into the outer catch.
                                string resource = userCollection[0].Attributes["fullname"].ToString();

                                queryUser = new QueryExpression()
                                {
                                    Distinct = true,
                                    EntityName = "systemuser",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "fullname"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("systemuserid", ConditionOperator.Equal, context.UserId)

                                                }
                                            }
                                        }
                                    }

                                };
                                DataCollection<Entity> userCollection2 = service.RetrieveMultiple(queryUser).Entities;
                                // The calling user's full name signs the mail.
                                string notifier = userCollection2[0].Attributes["fullname"].ToString();






                                string table = "";
                                table = "<table style='width:auto; min-width:30%; max-width:60%; border-collapse: collapse; border:1px solid #ececec;'>";
                                // The Event Type cell reads Service Activity, matching the subject
                                // prefix below.
                                table = table + "<tbody><tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Event Type </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>Service Activity</td>";
                                table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Event </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + System.Net.WebUtility.HtmlEncode(subject) + "</td></tr>";

                                table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Start Date </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + localTime + "</td></tr>";
                                table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>End Date </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + localTime2 + "</td></tr>";
                                table = table + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Resource </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + System.Net.WebUtility.HtmlEncode(resource) + "</td></tr>";
                                table = table + "</tbody></table>";



                                // As in the task branch, the owner is the single recipient and the
                                // calling user the sender.
                                Entity[] partys = { new Entity("activityparty") };
                                partys[0]["partyid"] = new EntityReference("systemuser", ownerid);
                                Entity[] partys2 = { new Entity("activityparty") };
                                partys2[0]["partyid"] = new EntityReference("systemuser", context.UserId);
                                Entity email = new Entity("email");
                                email.LogicalName = "email";
                                email["subject"] = "Reminder for Service Activity : " + subject;
                                // The greeting names the owner, who is the only recipient.
                                email["description"] = "<h3>Hi " + System.Net.WebUtility.HtmlEncode(resource) + ", </h3><br/>This email is sent to remind you about your event.<br/><br/>" + table + "<br/><br/>Best Regards,<br/>" + System.Net.WebUtility.HtmlEncode(notifier);

                                // Same arithmetic as elsewhere: 45 minutes before 16:00 UTC gives
                                // 15:15 UTC.
                                notificationminutes = notificationminutes * -1;
                                startdate = startdate.AddMinutes(notificationminutes);
                                startdate = TimeZoneInfo.ConvertTimeToUtc(startdate);
                                email["scheduledstart"] = startdate;
                                email["delayedemailsendtime"] = startdate;
                                email["to"] = partys;
                                email["actualdurationminutes"] = 1;
                                email["from"] = partys2;



                                // The record is created first so the send request has an id to
                                // reference.
                                Guid emailID = service.Create(email);

                                try
                                {
                                    // Use the SendEmail message to send an e-mail message.

                                    SendEmailRequest sendEmailreq = new SendEmailRequest
                                    {
                                        EmailId = emailID,
                                        IssueSend = true,
                                        TrackingToken = ""
                                    };

                                    service.Execute(sendEmailreq);
                                }
                                catch (System.Exception ex)
                                {
                                    throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", ex.Message), ex);
                                }
                            }//bool
                        }




                        // In the appointment branch the recipients are the parties whose mask is 5
                        // or 6, not the 1 and 2 used for fax, phone call and letter.
                        if (entity.LogicalName == "appointment")
                        {
                            Guid activityId = entity.Id;

                            // Re-reads the stored appointment for subject, dates and owner.
                            Entity emailappointment = service.Retrieve("appointment", activityId, new ColumnSet(new string[] { "activityid", "subject", "scheduledstart", "scheduledend", "ownerid" }));

                            DateTime startdate = new DateTime();
                            DateTime enddate = new DateTime();
                            string subject = "";
                            Guid ownerid = new Guid();
                            Boolean emailreminder_bool = false;
                            int notificationminutes = 0;
                            // Uses the appointment-specific flag and minutes columns of the first
                            // configuration row.
                            QueryExpression configurationquery = new QueryExpression()
                            {
                                Distinct = false,
                                EntityName = "aoc_calendarconfiguration",

                                ColumnSet = new ColumnSet(new string[] {
                                        "aoc_isemail_reminder_appointment","aoc_email_notification_minutes_appointment"}),

                            };
                            DataCollection<Entity> configurationcollection = service.RetrieveMultiple(configurationquery).Entities;
                            if (configurationcollection.Count > 0)
                            {
                                emailreminder_bool = Boolean.Parse(configurationcollection[0].Attributes["aoc_isemail_reminder_appointment"].ToString());
                                notificationminutes = Int32.Parse(configurationcollection[0].Attributes["aoc_email_notification_minutes_appointment"].ToString());
                            }

                            // Both scheduled dates and the appointment flag are required; the
                            // owner's entity type is not checked.
                            if (emailreminder_bool == true && emailappointment.Contains("scheduledstart") && emailappointment.Contains("scheduledend"))
                            {

                                if (emailappointment != null)
                                {
                                    subject = emailappointment.GetAttributeValue<string>("subject");
                                    // The Kind Utc start is the base for the send time.
                                    startdate = DateTime.Parse(emailappointment.Attributes["scheduledstart"].ToString(), null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                                    enddate = DateTime.Parse(emailappointment.Attributes["scheduledend"].ToString());
                                    ownerid = ((EntityReference)emailappointment.Attributes["ownerid"]).Id;
                                }
                                DateTime scheduledstart = new DateTime();
                                DateTime scheduledend = new DateTime();

                                scheduledstart = DateTime.Parse(emailappointment.Attributes["scheduledstart"].ToString(), null, DateTimeStyles.AssumeUniversal);
                                scheduledend = DateTime.Parse(emailappointment.Attributes["scheduledend"].ToString(), null, DateTimeStyles.AssumeUniversal);


                                // Display times follow the calling user's time zone.
                                int? usertimezone = RetrieveCurrentUsersSettings(service);
                                var localTime = RetrieveLocalTimeFromUTCTime(scheduledstart, usertimezone, service);
                                var localTime2 = RetrieveLocalTimeFromUTCTime(scheduledend, usertimezone, service);
                                QueryExpression queryUser = new QueryExpression()
                                {
                                    Distinct = true,
                                    EntityName = "systemuser",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "fullname"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("systemuserid", ConditionOperator.Equal, ownerid)

                                                }
                                            }
                                        }
                                    }

                                };
                                DataCollection<Entity> userCollection = service.RetrieveMultiple(queryUser).Entities;
                                // Falls back to the owner reference's Name when no systemuser
                                // matches the owner id.
                                string resource = userCollection.Count > 0 ? userCollection[0].Attributes["fullname"].ToString() : ((EntityReference)emailappointment.Attributes["ownerid"]).Name;


                                queryUser = new QueryExpression()
                                {
                                    Distinct = true,
                                    EntityName = "systemuser",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "fullname"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("systemuserid", ConditionOperator.Equal, context.UserId)

                                                }
                                            }
                                        }
                                    }

                                };
                                DataCollection<Entity> userCollection2 = service.RetrieveMultiple(queryUser).Entities;
                                string notifier = userCollection2[0].Attributes["fullname"].ToString();






                                // Reads every party row of the appointment for the two-pass build.
                                QueryExpression queryactivityparty = new QueryExpression()
                                {
                                    Distinct = false,
                                    EntityName = "activityparty",

                                    ColumnSet = new ColumnSet(new string[] {
                                                         "activityid","participationtypemask","partyid"}),
                                    Criteria = new FilterExpression()
                                    {
                                        Filters =
                                        {
                                            new FilterExpression
                                            {
                                                FilterOperator=LogicalOperator.Or,
                                                Conditions =
                                                {
                                                  new ConditionExpression("activityid", ConditionOperator.Equal, activityId)

                                                }
                                            }
                                        }
                                    }

                                };



                                int count = 0;
                                DataCollection<Entity> activitypartyCollection = service.RetrieveMultiple(queryactivityparty).Entities;
                                if (activitypartyCollection.Count > 0)
                                {
                                    for (int j = 0; j < activitypartyCollection.Count; j++)
                                    {
                                        int participationtypemask = ((OptionSetValue)activitypartyCollection[j].Attributes["participationtypemask"]).Value;
                                        // Only masks 5 and 6 count; for example, masks 1, 5, 6 and
                                        // 6 give a count of 3.
                                        if (participationtypemask == 5 || participationtypemask == 6)
                                        {
                                            count++;
                                        }
                                    }
                                }


                                // The array size comes from the count above, and the fill loop
                                // must use the same two masks.
                                Entity[] partys = new Entity[count];
                                if (activitypartyCollection.Count > 0)
                                {
                                    int i = 0;
                                    Guid activityid = new Guid();
                                    Guid partyid = new Guid();
                                    int participationtypemask = 0;
                                    for (int j = 0; j < activitypartyCollection.Count; j++)
                                    {

                                        participationtypemask = ((OptionSetValue)activitypartyCollection[j].Attributes["participationtypemask"]).Value;
                                        activityid = ((EntityReference)activitypartyCollection[j].Attributes["activityid"]).Id;
                                        partyid = ((EntityReference)activitypartyCollection[j].Attributes["partyid"]).Id;

                                        // The mask test mirrors the counting pass, keeping i
                                        // within the array's bounds.
                                        if (participationtypemask == 5 || participationtypemask == 6)
                                        {
                                            Entity party = new Entity("activityparty");
                                            party["partyid"] = activitypartyCollection[j].Attributes["partyid"];
                                            partys[i] = party;
                                            i++;
                                        }
                                    }
                                }

                                // An appointment with no party of mask 5 or 6 produces no email.
                                if (count > 0)
                                {
                                    Entity[] partys2 = { new Entity("activityparty") };
                                    partys2[0]["partyid"] = new EntityReference("systemuser", context.UserId);

                                    string table = "";
                                    // eventType feeds both the table row and the subject, so
                                    // changing it renames the two together.
                                    string eventType = "Appointment";


                                    table = "<table style='width:auto; min-width:30%; max-width:60%; border-collapse: collapse; border:1px solid #ececec;'>";
                                    table += "<tbody><tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Event Type </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + eventType + "</td>";
                                    table += "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Event </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + System.Net.WebUtility.HtmlEncode(subject) + "</td></tr>";

                                    table += "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Start Date </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + localTime + "</td></tr>";
                                    table += "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>End Date </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + localTime2 + "</td></tr>";
                                    table += "<tr><td style='padding: 0px 2px; border:1px solid #ececec;width:100px;'>Resource </td><td style='padding: 0px 2px; border:1px solid #ececec; width:600px;'>" + System.Net.WebUtility.HtmlEncode(resource) + "</td></tr>";
                                    table += "</tbody></table>";

                                    // Same arithmetic as the other branches: 15 minutes before
                                    // 10:00 UTC gives 09:45 UTC.
                                    notificationminutes = notificationminutes * -1;
                                    startdate = startdate.AddMinutes(notificationminutes);
                                    startdate = TimeZoneInfo.ConvertTimeToUtc(startdate);
                                    Entity email = new Entity("email");
                                    email.LogicalName = "email";
                                    email["subject"] = "Reminder for " + eventType + " : " + subject;
                                    // The greeting carries no name because the mail can reach
                                    // several attendees.
                                    email["description"] = "<h3>Hi, </h3><br/>This email is sent to remind you about your event.<br/><br/>" + table + "<br/><br/>Best Regards,<br/>" + System.Net.WebUtility.HtmlEncode(notifier);
                                    email["scheduledstart"] = startdate;
                                    email["delayedemailsendtime"] = startdate;
                                    email["to"] = partys;
                                    email["actualdurationminutes"] = 1;
                                    email["from"] = partys2;



                                    // Creates the email before the send request, which references
                                    // it by id.
                                    Guid emailID = service.Create(email);

                                    try
                                    {
                                        // Use the SendEmail message to send an e-mail message.

                                        SendEmailRequest sendEmailreq = new SendEmailRequest
                                        {
                                            EmailId = emailID,
                                            IssueSend = true,
                                            TrackingToken = ""
                                        };

                                        service.Execute(sendEmailreq);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", ex.Message), ex);
                                    }
                                }//count
                            }//bool
                        }





                    }
                }
                catch (System.Exception ex)
                {
                    // Every failure in the branches ends here and is rethrown as
                    // InvalidPluginExecutionException with the original exception kept as the
                    // inner exception.
                    throw new InvalidPluginExecutionException(string.Format("An error occurred in Notification plug-in . : {0}", ex.Message), ex);
                }

            }
        }





        /// <summary>
        /// Retrieve the current users setting for the organization
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        private int? RetrieveCurrentUsersSettings(IOrganizationService service)
        {
            // Queries usersettings for the user the service acts as; EqualUserId resolves to that
            // user, which in Execute is context.UserId. Entities[0] throws if no row comes back.
            var currentUsersSettings = service.RetrieveMultiple(
                new QueryExpression("usersettings")
                {
                    ColumnSet = new ColumnSet("timezonecode"),
                    Criteria = new FilterExpression
                    {
                        Conditions = {
                                new
                                    ConditionExpression(
                                        "systemuserid",
                                        ConditionOperator.EqualUserId)
                            }
                    }
                }).Entities[0];

            // Casting the attribute to int? turns a stored null into null, while a timezonecode
            // column missing from the returned row makes the indexer throw instead.
            return (int?)currentUsersSettings.Attributes["timezonecode"];
        }
        /// <summary>
        /// Convert the UTC time to the user's timezone
        /// </summary>
        /// <param name="utcTime"></param>
        /// <param name="timeZoneCode"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        private DateTime RetrieveLocalTimeFromUTCTime(DateTime utcTime, int? timeZoneCode, IOrganizationService service)
        {
            if (!timeZoneCode.HasValue)
                return DateTime.Now;

            // ToUniversalTime converts the Local-kind values passed from Execute back to UTC, and
            // a value already of Kind Utc passes through unchanged. For a zone at UTC+2, 14:00 UTC
            // comes back as 16:00.
            var request = new LocalTimeFromUtcTimeRequest
            {
                TimeZoneCode = timeZoneCode.Value,
                UtcTime = utcTime.ToUniversalTime()
            };

            // Each call is one service round trip; a failure propagates to Execute's outer catch.
            var response = (LocalTimeFromUtcTimeResponse)service.Execute(request);

            return response.LocalTime;
        }



        /// <summary>
        /// Encrypts plainText as UTF-8 bytes with AES in CBC mode and returns base64. DecryptString
        /// can reverse the result only because both methods derive the key and IV the same way.
        /// </summary>
        public string EncryptString(string plainText)
        {
            // The passphrase is hashed below rather than used directly, so a string of any length
            // yields a key of the right size.
            string key = "<encryption-key>";

            // A SHA-256 hash is always 32 bytes, which makes this AES-256. Changing the
            // passphrase, or its ASCII encoding, makes earlier output impossible to decrypt.
            SHA256 mySHA256 = SHA256Managed.Create();

            byte[] SHAhash = mySHA256.ComputeHash(Encoding.ASCII.GetBytes(key));

            // Despite its name, Key32 is 16 bytes long and serves as the IV, matching AES's
            // 16-byte block. DecryptString builds the same array the same way, which decryption
            // requires.
            byte[] Key32 = new byte[16];

            // Create a new instance of the Aes
            // class.  This generates a new key and initialization 
            // vector (IV).
            using (Aes myAes = Aes.Create())
            {
                // CBC uses Aes's default PKCS7 padding, so the output is the UTF-8 byte count
                // rounded up to the next multiple of 16, with a full extra block when it is
                // already a multiple: 5 bytes become 16, and 16 become 32.
                myAes.Mode = CipherMode.CBC;

                // Set the key and IV.
                myAes.Key = SHAhash;
                // Key and IV are set before CreateEncryptor is called, which is when the transform
                // takes them.
                myAes.IV = Key32;

                byte[] encrypted;

                // Create a new MemoryStream object to contain the encrypted bytes.
                using (MemoryStream msEncrypt = new MemoryStream())
                {

                    // Create a CryptoStream using the MemoryStream 
                    // and the passed key and initialization vector (IV).
                    using (ICryptoTransform encryptor = myAes.CreateEncryptor())
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // Create a byte array to hold the plain text
                        var plainBytes = Encoding.UTF8.GetBytes(plainText);
                        // Encrypt the input plaintext string.
                        csEncrypt.Write(plainBytes, 0, plainBytes.Length);
                        // Complete the encryption process.
                        csEncrypt.FlushFinalBlock();

                        // Convert the encrypted data from a MemoryStream to a byte array.
                        encrypted = msEncrypt.ToArray();
                    }
                    msEncrypt.Close();
                }
                // Return the encrypted bytes from the memory stream, in base 64 string format
                string c = Convert.ToBase64String(encrypted, 0, encrypted.Length);
                // Base64 expands every 3 bytes to 4 characters, so 16 bytes of ciphertext become
                // 24 characters and 32 bytes become 44.
                return c;
            }
        }

        /// <summary>
        /// Reverses EncryptString: it decodes the base64, decrypts with the same SHA-256-derived
        /// key and IV, and reads the result as UTF-8.
        /// </summary>
        public string DecryptString(string cipherText)
        {
            string key = "<encryption-key>";

            SHA256 mySHA256 = SHA256Managed.Create();
            // The key must come from the same passphrase and ASCII encoding as in EncryptString,
            // or the padding check at FlushFinalBlock fails.
            byte[] SHAhash = mySHA256.ComputeHash(Encoding.ASCII.GetBytes(key));

            byte[] Key32 = new byte[16];

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Key = SHAhash;
                // The IV must equal the one used to encrypt, or the first decrypted block comes
                // out wrong.
                aesAlg.IV = Key32;

                // The decryptor runs in Write mode: ciphertext is written in, and the plaintext
                // collects in msDencrypt.
                using (MemoryStream msDencrypt = new MemoryStream())

                using (ICryptoTransform decryptor = aesAlg.CreateDecryptor())

                using (CryptoStream csDecrypt = new CryptoStream(msDencrypt, decryptor, CryptoStreamMode.Write))
                {
                    // An exception inside the try still propagates after the finally, so plaintext
                    // is returned only after a successful decrypt.
                    string plaintext = string.Empty;

                    try
                    {
                        // Malformed base64 throws FormatException here. Input that is not a whole
                        // number of 16-byte blocks, or whose padding does not check out, throws a
                        // CryptographicException by FlushFinalBlock at the latest.
                        byte[] cipherBytes = Convert.FromBase64String(cipherText);

                        csDecrypt.Write(cipherBytes, 0, cipherBytes.Length);
                        // FlushFinalBlock processes the last block and strips its padding, so it
                        // must run before msDencrypt is read.
                        csDecrypt.FlushFinalBlock();

                        byte[] decryptedBytes = msDencrypt.ToArray();
                        // The bytes are decoded as UTF-8, matching the encoding EncryptString used
                        // for the plaintext.
                        plaintext = Encoding.UTF8.GetString(decryptedBytes, 0, decryptedBytes.Length);
                    }
                    finally
                    {
                        msDencrypt.Close();
                        csDecrypt.Close();
                    }
                    return plaintext;
                }
            }

        }

    }//CLASS

}//NAMESPACE
