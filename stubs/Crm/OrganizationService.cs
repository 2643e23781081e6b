// Stand-in for the Dynamics 365 (Dataverse) organization service: an in-memory store that answers
// the calls the plug-ins make as Dataverse does. Running a bulk delete is the host's and is only recorded.
namespace Crm
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.ServiceModel;
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    public class OrganizationService : IOrganizationService
    {
        private readonly Dictionary<string, Dictionary<Guid, Entity>> tables;
        private readonly Guid userId;

        public OrganizationService()
            : this(new Dictionary<string, Dictionary<Guid, Entity>>(), Guid.Empty)
        {
        }

        private OrganizationService(Dictionary<string, Dictionary<Guid, Entity>> tables, Guid userId)
        {
            this.tables = tables;
            this.userId = userId;
        }

        public OrganizationService ForUser(Guid user)
        {
            return new OrganizationService(tables, user);
        }

        public IEnumerable<Entity> Records(string logicalName)
        {
            return Table(logicalName).Values.Select(e => Copy(e, new ColumnSet(true)));
        }

        public IEnumerable<Entity> AllRecords()
        {
            return tables.Keys.ToList().SelectMany(Records);
        }

        public Guid Create(Entity entity)
        {
            // Dataverse sets columns such as createdon and ownerid on create and rejects an id
            // that is already in use; this stub stores only the given attributes plus the primary
            // id column, and a row with the same id is overwritten.
            Guid id = entity.Id != Guid.Empty ? entity.Id : Guid.NewGuid();
            Entity row = new Entity(entity.LogicalName, id);
            foreach (var attribute in entity.Attributes)
            {
                row[attribute.Key] = attribute.Value;
            }
            row[entity.LogicalName + "id"] = id;
            Table(entity.LogicalName)[id] = row;
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Copy(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            Guid id = entity.Id;
            if (id == Guid.Empty && entity.Contains(entity.LogicalName + "id"))
            {
                id = new Guid(Convert.ToString(entity[entity.LogicalName + "id"]));
            }
            Entity row = Find(entity.LogicalName, id);
            foreach (var attribute in entity.Attributes)
            {
                row[attribute.Key] = attribute.Value;
            }
            row[entity.LogicalName + "id"] = id;
        }

        public void Delete(string entityName, Guid id)
        {
            Find(entityName, id);
            Table(entityName).Remove(id);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only QueryExpression is handled, and its orders, link entities, TopCount and paging
            // are ignored; Dataverse also takes FetchExpression and QueryByAttribute.
            QueryExpression expression = (QueryExpression)query;
            var rows = Table(expression.EntityName).Values
                .Where(row => Matches(row, expression.Criteria))
                .Select(row => Copy(row, expression.ColumnSet));
            return new EntityCollection(rows.ToList()) { EntityName = expression.EntityName };
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request is SendEmailRequest send)
            {
                // Dataverse sends the email; this stub sends nothing and only changes the record's
                // statecode and statuscode.
                Entity email = Find("email", send.EmailId);
                email["statecode"] = new OptionSetValue(1);
                email["statuscode"] = new OptionSetValue(3);
                SendEmailResponse response = new SendEmailResponse();
                response.Results["Subject"] = email.GetAttributeValue<string>("subject");
                return response;
            }
            if (request is LocalTimeFromUtcTimeRequest local)
            {
                Entity zone = Table("timezonedefinition").Values
                    .FirstOrDefault(row => SameValue(row.GetAttributeValue<object>("timezonecode"), local.TimeZoneCode));
                if (zone == null)
                {
                    throw Fault("No timezonedefinition has timezonecode " + local.TimeZoneCode);
                }
                TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(zone.GetAttributeValue<string>("standardname"));
                LocalTimeFromUtcTimeResponse response = new LocalTimeFromUtcTimeResponse();
                response.Results["LocalTime"] = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(local.UtcTime, DateTimeKind.Utc), timeZone);
                return response;
            }
            if (request is BulkDeleteRequest bulkDelete)
            {
                // Dataverse deletes the records that the request's QuerySet matches when the job
                // runs; this stub ignores QuerySet and only stores an asyncoperation row.
                Entity job = new Entity("asyncoperation");
                job["name"] = bulkDelete.JobName;
                job["recurrencepattern"] = bulkDelete.RecurrencePattern;
                job["recurrencestarttime"] = bulkDelete.StartDateTime;
                job["statecode"] = new OptionSetValue(1);
                job["statuscode"] = new OptionSetValue(10);
                BulkDeleteResponse response = new BulkDeleteResponse();
                response.Results["JobId"] = Create(job);
                return response;
            }
            throw new NotSupportedException("The organization service stand-in does not run " + request.GetType().Name);
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            // Dataverse links or unlinks the related records here, while this stub throws for both
            // Associate and Disassociate.
            throw new NotSupportedException("Associate");
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Disassociate");
        }

        private Dictionary<Guid, Entity> Table(string logicalName)
        {
            if (!tables.TryGetValue(logicalName, out Dictionary<Guid, Entity> table))
            {
                table = new Dictionary<Guid, Entity>();
                tables[logicalName] = table;
            }
            return table;
        }

        private Entity Find(string logicalName, Guid id)
        {
            if (!Table(logicalName).TryGetValue(id, out Entity row))
            {
                throw Fault(logicalName + " With Id = " + id + " Does Not Exist");
            }
            return row;
        }

        private static FaultException<OrganizationServiceFault> Fault(string message)
        {
            return new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));
        }

        private static Entity Copy(Entity row, ColumnSet columnSet)
        {
            Entity copy = new Entity(row.LogicalName, row.Id);
            foreach (var attribute in row.Attributes)
            {
                if (columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key) || attribute.Key == row.LogicalName + "id")
                {
                    copy[attribute.Key] = attribute.Value;
                }
            }
            return copy;
        }

        private bool Matches(Entity row, FilterExpression filter)
        {
            var results = filter.Conditions.Select(condition => Matches(row, condition))
                .Concat(filter.Filters.Select(child => Matches(row, child)));
            return filter.FilterOperator == LogicalOperator.Or ? results.Any(r => r) : results.All(r => r);
        }

        private bool Matches(Entity row, ConditionExpression condition)
        {
            object value = row.Contains(condition.AttributeName) ? row[condition.AttributeName] : null;
            switch (condition.Operator)
            {
                case ConditionOperator.Equal:
                    return value != null && SameValue(value, condition.Values[0]);
                case ConditionOperator.NotNull:
                    return value != null;
                case ConditionOperator.EqualUserId:
                    return value != null && SameValue(value, userId);
                default:
                    // Dataverse supports many more condition operators; any operator other than
                    // these three throws in this stub.
                    throw new NotSupportedException("The organization service stand-in does not filter by " + condition.Operator);
            }
        }

        private static bool SameValue(object left, object right)
        {
            return string.Equals(Text(left), Text(right), StringComparison.OrdinalIgnoreCase);
        }

        private static string Text(object value)
        {
            if (value is EntityReference reference)
            {
                return reference.Id.ToString();
            }
            if (value is OptionSetValue option)
            {
                return option.Value.ToString(CultureInfo.InvariantCulture);
            }
            if (value is string text && Guid.TryParse(text, out Guid id))
            {
                return id.ToString();
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
