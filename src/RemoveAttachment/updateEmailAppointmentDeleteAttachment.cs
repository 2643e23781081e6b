/*
 * A Dataverse plugin that takes an attachment reference as the Target, finds the activity that
 * owns that attachment, and resets a has-attachment flag on it. It reads the attachment's owner id
 * and type code, counts every attachment pointing at that owner, then writes true when more than
 * one is found and false otherwise. All queries and the update run through one service created for
 * the calling user.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace RemoveAttachment
{
    public class updateEmailAppointmentDeleteAttachment : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {

            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Created for context.UserId, so every Retrieve, RetrieveMultiple and Update runs
            // under the calling user's privileges.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            // Requests whose Target is missing or is a full Entity rather than an EntityReference
            // skip all work and leave the activity untouched.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference)
            {

                #region get regarding activity ID
                EntityReference value = (EntityReference)context.InputParameters["Target"];
                // The id is matched against activitymimeattachmentid, so a reference to any other
                // record simply finds no row.
                Guid AttachmentID = value.Id;

                QueryExpression attachmentQuery = new QueryExpression()
                {
                    Distinct = false,
                    EntityName = "activitymimeattachment",
                    ColumnSet = new ColumnSet(new string[] { "objectid", "objecttypecode" }),

                    Criteria = new FilterExpression
                    {
                        Conditions =
                        {
                           new ConditionExpression("activitymimeattachmentid", ConditionOperator.Equal, AttachmentID)

                        }
                    }
                };

                DataCollection<Entity> attachments = service.RetrieveMultiple(attachmentQuery).Entities;
                #endregion

                // When no attachment row matches, no activity is updated.
                if (attachments.Count > 0)
                {
                    Guid RegardingActivityGuid = ((EntityReference)attachments[0].Attributes["objectid"]).Id;
                    // Both attributes are read by indexer, so both must be on the row; the type
                    // code text serves as the entity name for the later Retrieve.
                    string objecttypecode = attachments[0].Attributes["objecttypecode"].ToString();
                    #region check if there other attachment exists and update activity if needed
                    QueryExpression otherAttachmentQuery = new QueryExpression()
                    {
                        Distinct = false,
                        EntityName = "activitymimeattachment",
                        ColumnSet = new ColumnSet(new string[] { "objectid", "objecttypecode", "activitymimeattachmentid" }),

                        Criteria = new FilterExpression
                        {
                            Conditions =
                        {
                           new ConditionExpression("objectid", ConditionOperator.Equal, RegardingActivityGuid)

                        }
                        }
                    };

                    // The count includes the targeted attachment, since the first query just found
                    // it: with A and B on one activity and A targeted the count is 2, giving true;
                    // with A alone it is 1, giving false.
                    DataCollection<Entity> otherAttachments = service.RetrieveMultiple(otherAttachmentQuery).Entities;
                    // if we have more than one it means there other attachments, so we need not to do anything
                    //but check to see if we have one attachment(itself still have not deleted) then need to update
                    // the activity has attachemnt field to false
                    if (otherAttachments.Count > 1)
                    {
                        // Only aoc_has_attachment is fetched, so the Update sends just that field
                        // back.
                        Entity entity = service.Retrieve(objecttypecode,   RegardingActivityGuid, new ColumnSet(new String[] { "aoc_has_attachment" }));
                       
                       entity["aoc_has_attachment"] = true;
                        service.Update(entity);

                       
                    }
                    else
                    {
                        // Reached when the count is 0 or 1.
                        Entity entity = service.Retrieve(objecttypecode, RegardingActivityGuid, new ColumnSet(new String[] { "aoc_has_attachment" }));
                        entity["aoc_has_attachment"] = false;
                        service.Update(entity);
                    }
                    #endregion
                }

            }

        }
    }
}
