/*
 * Workflow step that keeps one recurring bulk-delete system job in place for the calendar product.
 * It first creates the named scheduler row if it is missing. Only when a license data row for the
 * product exists does it clear older system jobs carrying the job name: succeeded ones are
 * deleted, waiting ones are moved to canceled, and canceled recurring ones are deleted. It then
 * submits a new BulkDeleteRequest that targets the scheduler row by name and repeats every 30 days
 * from now.
 */
namespace JobAllInOneCalendar
{ 
    using System;
    using System.Activities;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Workflow;
    using Microsoft.Crm.Sdk.Messages;
    using System.Linq;
    using System.Security.Cryptography;
    using System.IO;
    using System.Runtime.Serialization.Json;
    using System.Globalization;

    public sealed class ManageJobScheduler : CodeActivity
    {
        /// <summary>
        /// Runs as the calling user, whose id is also the recipient listed on the bulk-delete
        /// request.
        /// </summary>
        protected override void Execute(CodeActivityContext executionContext)
        {
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            IOrganizationServiceFactory factory = executionContext.GetExtension<IOrganizationServiceFactory>();
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            var query = new QueryExpression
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

            DataCollection<Entity> schedulerdetailsentity = service.RetrieveMultiple(query).Entities;
            // Created before the data check, so the bulk-delete query has a row to match when it
            // first runs.
            if (schedulerdetailsentity.Count <= 0)
            {
                var record = new Entity("new_briritiajobscheduler");

                record["new_name"] = "Scheduler dynamiccrm-all-in-one-calendar";
                service.Create(record);
            }


            query = new QueryExpression
            {
                Distinct = false,
                EntityName = "new_briritiadata",
                ColumnSet = new ColumnSet(
                    "new_briritiadataid",
                    "new_product",
                    "new_value"),
                Criteria =
                {
                    Conditions =
                        {
                            new ConditionExpression("new_product", ConditionOperator.Equal,"dynamiccrm-all-in-one-calendar")
                        }
                }
            };

            var briritiadataentity = service.RetrieveMultiple(query).Entities;
            // Without a data row for the product, no jobs are touched and nothing new is
            // scheduled.
            if (briritiadataentity.Count > 0)
            {
                // statuscode 30 is the platform's Succeeded status for system jobs; the name
                // equals the JobName given to the bulk delete below, so these are finished runs of
                // that job.
                query = new QueryExpression
                {
                    EntityName = "asyncoperation",
                    ColumnSet = new ColumnSet(
                        "asyncoperationid",
                        "name"),
                    Criteria =
                    {
                        Conditions =
                        {
                            new ConditionExpression("statuscode", ConditionOperator.Equal,30),
                            new ConditionExpression("name", ConditionOperator.Equal,"dynamiccrm-all-in-one-calendar Job"),
                        }
                    }
                };
                EntityCollection asyncoperationdatasucceeded = service.RetrieveMultiple(query);

                if (asyncoperationdatasucceeded.Entities.Count > 0)
                {
                    foreach (Entity record in asyncoperationdatasucceeded.Entities)
                    {
                        service.Delete("asyncoperation", new Guid(record["asyncoperationid"].ToString()));
                    }
                }


                // statuscode 10 is Waiting; these jobs are not deleted directly but set to
                // Canceled (statuscode 32 with statecode 3, Completed), so the next query can
                // remove them.
                query = new QueryExpression
                {
                    EntityName = "asyncoperation",
                    ColumnSet = new ColumnSet(
                        "asyncoperationid",
                        "name"),
                    Criteria =
                    {
                        Conditions =
                        {
                            new ConditionExpression("statuscode", ConditionOperator.Equal,10),
                            new ConditionExpression("name", ConditionOperator.Equal,"dynamiccrm-all-in-one-calendar Job"),
                        }
                    }
                };
                var asyncoperationdata = service.RetrieveMultiple(query);
                if (asyncoperationdata.Entities.Count > 0)
                {
                    // One Entity is reused for every update; each pass overwrites its id and
                    // status fields, and Update sends only those fields.
                    Entity record = new Entity("asyncoperation");
                    foreach (Entity recordupdate in asyncoperationdata.Entities)
                    {
                        record["asyncoperationid"] = new Guid(recordupdate["asyncoperationid"].ToString());
                        OptionSetValue statuscode = new OptionSetValue(32);
                        OptionSetValue statecode = new OptionSetValue(3);
                        record["statuscode"] = statuscode;
                        record["statecode"] = statecode;
                        service.Update(record);
                    }
                }


                // Only canceled jobs with a recurrence pattern are removed, which takes in the
                // recurring jobs canceled just above; canceled one-time jobs are left in place.
                query = new QueryExpression
                {
                    EntityName = "asyncoperation",
                    ColumnSet = new ColumnSet(
                        "asyncoperationid",
                        "name"),
                    Criteria =
                    {
                        Conditions =
                        {
                            new ConditionExpression("statuscode", ConditionOperator.Equal,32),
                            new ConditionExpression("name", ConditionOperator.Equal,"dynamiccrm-all-in-one-calendar Job"),
                            new ConditionExpression("recurrencepattern", ConditionOperator.NotNull),
                        }
                    }
                };
                EntityCollection asyncoperationdatacancelled = service.RetrieveMultiple(query);

                if (asyncoperationdatacancelled.Entities.Count > 0)
                {
                    foreach (Entity record in asyncoperationdatacancelled.Entities)
                    {
                        service.Delete("asyncoperation", new Guid(record["asyncoperationid"].ToString()));
                    }
                }



                // With Interval 30 the pattern reads "FREQ=DAILY;INTERVAL=30;", a run every 30
                // days; InvariantCulture fixes how the number is formatted.
                String JobName = "dynamiccrm-all-in-one-calendar Job";
                int Interval = 30;
                string RecurrencePattern = String.Format(CultureInfo.InvariantCulture, "FREQ=DAILY;INTERVAL={0};", Interval);
                
                try
                {
                    // The bulk delete targets the scheduler row itself, matched by its fixed name,
                    // so each run of the job removes that row and it is recreated the next time
                    // this step or Checker runs.
                    query = new QueryExpression
                    {
                        EntityName = "new_briritiajobscheduler",
                        ColumnSet = new ColumnSet("new_name"),
                        Criteria = new FilterExpression
                        {
                            Conditions =
                                    {
                                        new ConditionExpression
                                        {
                                            AttributeName = "new_name",
                                            Operator = ConditionOperator.Equal,
                                            Values = { "Scheduler dynamiccrm-all-in-one-calendar" }
                                        }
                                    }
                        }
                    };

                    // Starts now in UTC; notification email is off, yet the user is still listed
                    // as To with an empty CC list.
                    var deleteRequest = new BulkDeleteRequest
                    {
                        JobName = JobName,
                        QuerySet = new[] { query },
                        StartDateTime = System.DateTime.UtcNow,
                        RecurrencePattern = RecurrencePattern,
                        SendEmailNotification = false,
                        ToRecipients = new Guid[] { context.UserId },
                        CCRecipients = new Guid[0]
                    };

                    // Submits the job and returns; the deletion itself runs later as a system job
                    // named JobName.
                    service.Execute(deleteRequest);
                }
                catch (Exception ex)
                {
                    // A failure while building or submitting the request is rethrown as
                    // InvalidPluginExecutionException with the original message and inner
                    // exception, which fails the workflow step.
                    throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", ex.Message), ex);
                }
            }
        }
    }
}
