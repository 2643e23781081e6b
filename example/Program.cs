/*
 * Parses the JSON scenario named by the first argument, seeds a fresh in-memory
 * OrganizationService with its records and snapshots the store. It then creates the step from a
 * type name and calls Host.Run with the scenario's user and target. Snapshot turns each stored
 * record into a key of logical name and id and a text of its attributes in key order, so the
 * before and after dictionaries can be compared by key and by text. A step that throws prints its
 * message to standard error and ends with exit code 1; otherwise the program ends with 0.
 */
namespace Example
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using Crm;
    using Microsoft.Xrm.Sdk;

    // Plays the Dynamics 365 host for one scenario file: loads its records, runs its step as its user
    // on its target, then prints the OutputParameters and every record the run created, changed or deleted.
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without a path as the first argument, args[0] throws before anything runs.
            JsonElement scenario = JsonDocument.Parse(File.ReadAllText(args[0])).RootElement;
            OrganizationService service = new OrganizationService();
            if (scenario.TryGetProperty("records", out JsonElement records))
            {
                foreach (JsonElement record in records.EnumerateArray())
                {
                    // A record without an id gets a new Guid from Create, so the target and
                    // lookups can only point at records that carry an id in the scenario.
                    service.Create(ReadEntity(record));
                }
            }
            // The seed records go into the before snapshot, so they are reported only if the step
            // changes or deletes them.
            Dictionary<string, string> before = Snapshot(service);

            // With throwOnError set to true, an unknown type name throws, and the type needs a
            // public parameterless constructor; both failures happen outside the try and so do not
            // give exit code 1.
            object step = Activator.CreateInstance(Type.GetType(scenario.GetProperty("step").GetString(), true));
            JsonElement target = scenario.GetProperty("target");
            // A target with an attributes object becomes an Entity; a target without one becomes
            // an EntityReference, and then both logicalName and id are required.
            object input = target.TryGetProperty("attributes", out _)
                ? ReadEntity(target)
                : new EntityReference(target.GetProperty("logicalName").GetString(), new Guid(target.GetProperty("id").GetString()));

            ParameterCollection outputs;
            try
            {
                outputs = Host.Run(step, service, new Guid(scenario.GetProperty("userId").GetString()), input);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: " + ex.Message);
                return 1;
            }

            foreach (var output in outputs)
            {
                Console.WriteLine(output.Key + ": " + Format(output.Value));
            }
            Dictionary<string, string> after = Snapshot(service);
            // Keys are logical name plus id, so a record that is deleted and created again with
            // the same id shows as changed rather than as deleted and created.
            foreach (var row in after.Where(row => !before.ContainsKey(row.Key)))
            {
                Console.WriteLine("created " + row.Key + Environment.NewLine + row.Value);
            }
            foreach (var row in after.Where(row => before.ContainsKey(row.Key) && before[row.Key] != row.Value))
            {
                Console.WriteLine("changed " + row.Key + Environment.NewLine + row.Value);
            }
            foreach (var row in before.Where(row => !after.ContainsKey(row.Key)))
            {
                Console.WriteLine("deleted " + row.Key);
            }
            return 0;
        }

        private static Entity ReadEntity(JsonElement json)
        {
            Entity entity = new Entity(json.GetProperty("logicalName").GetString());
            if (json.TryGetProperty("id", out JsonElement id))
            {
                entity.Id = new Guid(id.GetString());
            }
            if (json.TryGetProperty("attributes", out JsonElement attributes))
            {
                foreach (JsonProperty attribute in attributes.EnumerateObject())
                {
                    entity[attribute.Name] = ReadValue(attribute.Value);
                }
            }
            return entity;
        }

        private static object ReadValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    return value.GetString();
                case JsonValueKind.Number:
                    // A number that fits an int becomes an int and any other becomes a decimal: 5
                    // gives int 5, while 5.5 or 3000000000 gives a decimal.
                    return value.TryGetInt32(out int whole) ? (object)whole : value.GetDecimal();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return value.GetBoolean();
                case JsonValueKind.Object:
                    // For example, {"value": 2} becomes OptionSetValue 2; any other object must
                    // have logicalName and id and becomes an EntityReference.
                    return value.TryGetProperty("value", out JsonElement option)
                        ? new OptionSetValue(option.GetInt32())
                        : new EntityReference(value.GetProperty("logicalName").GetString(), new Guid(value.GetProperty("id").GetString()));
                default:
                    // Null and arrays both end here, so such an attribute is stored with a null
                    // value rather than left out.
                    return null;
            }
        }

        private static Dictionary<string, string> Snapshot(OrganizationService service)
        {
            // Each table keys its rows by id, so no two rows share a key here; sorting the
            // attributes makes the text independent of the order in which they were set.
            return service.AllRecords().ToDictionary(
                row => row.LogicalName + " " + row.Id,
                row => string.Join(Environment.NewLine, row.Attributes.OrderBy(a => a.Key).Select(a => "  " + a.Key + " = " + Format(a.Value))));
        }

        private static string Format(object value)
        {
            if (value is EntityReference reference)
            {
                return reference.LogicalName + " " + reference.Id;
            }
            if (value is OptionSetValue option)
            {
                return option.Value.ToString(CultureInfo.InvariantCulture);
            }
            if (value is Entity[] parties)
            {
                // Only each party's partyid is shown; a party without one formats as an empty
                // string, because Convert.ToString gives an empty string for null.
                return string.Join(", ", parties.Select(party => Format(party.GetAttributeValue<object>("partyid"))));
            }
            if (value is DateTime time)
            {
                // Only values of Utc kind get the " UTC" suffix; Local and Unspecified values
                // print the same digits with no suffix.
                return time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + (time.Kind == DateTimeKind.Utc ? " UTC" : "");
            }
            // The invariant culture makes a decimal 1.5 print as 1.5 on any machine locale;
            // booleans print as True or False.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
